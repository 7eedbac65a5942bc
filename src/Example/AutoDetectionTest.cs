/*
 * Console demo that runs TemplateHtmlParser.AutoDetectProductRowTemplate on three sample template
 * strings. For each one it prints whether a row template came back, and for the first two it also
 * prints the text. The first two samples wrap table rows in a foreach product block, and the third
 * has none. Results are only printed and never asserted.
 */
using System;
using MelveVo.Plugin.Misc.PDFInvoice.Services;

namespace MelveVo.Plugin.Misc.PDFInvoice.Example;

/// <summary>
/// Példa/teszt a ProductRow auto-detection használatához
/// </summary>
public class AutoDetectionTest
{
    /// <summary>
    /// Demo: Auto-detection működés bemutatása
    /// </summary>
    public static void Main(string[] args)
    {
        Console.WriteLine("=== ProductRow Auto-Detection Test ===\n");

        // Test 1: Nop.Core standard ProductRow template
        string nopStandardExample = @"{foreach product Products}<tr><td class=""td75"">{SKU}</td><td><strong>{Name}</strong></td><td class=""td75"">{{VAT}}%</td> <td>{Quantity}</td></tr>{UnitPrice}<tr><td></td></tr><tr><td></td></tr>{/foreach product}{ProductTotalPrice}";

        // This sample puts {UnitPrice} and two empty rows after the first row inside the loop, and
        // {ProductTotalPrice} after the closing tag.
        Console.WriteLine("Test 1: Nop.Core Standard ProductRow");
        
        string detectedTemplate1 = TemplateHtmlParser.AutoDetectProductRowTemplate(nopStandardExample);
        // A null or whitespace result counts as not detected.
        Console.WriteLine($"Auto-detected: {!string.IsNullOrWhiteSpace(detectedTemplate1)}");
        Console.WriteLine($"ProductRow Template:\n{detectedTemplate1}\n");

        // Test 2: Simple SKU + Name + Qty format
        string simpleExample = @"{foreach product Products}<tr><td>{SKU}</td><td>{Name}</td><td>{Quantity}</td></tr>{/foreach product}";

        // This sample has one plain row and nothing outside the loop.
        Console.WriteLine("Test 2: Simple SKU + Name + Qty");
        
        string detectedTemplate2 = TemplateHtmlParser.AutoDetectProductRowTemplate(simpleExample);
        Console.WriteLine($"Auto-detected: {!string.IsNullOrWhiteSpace(detectedTemplate2)}");
        Console.WriteLine($"ProductRow Template:\n{detectedTemplate2}\n");

        // Test 3: No foreach cycle
        string noForeachExample = @"<div>This has no product cycle</div>";

        Console.WriteLine("Test 3: No foreach product cycle");
        
        string detectedTemplate3 = TemplateHtmlParser.AutoDetectProductRowTemplate(noForeachExample);
        // Detection should fail here, so the flag is inverted: true means nothing usable was
        // returned.
        Console.WriteLine($"Auto-detected: {string.IsNullOrWhiteSpace(detectedTemplate3)} (expected: true)");
        Console.WriteLine();
    }
}
