using Ganss.Xss;

namespace MelveVo.Plugin.Misc.PDFInvoice.Helpers;

/// <summary>
/// Helper for safely sanitizing HTML content to prevent CWE-79 XSS vulnerabilities
/// </summary>
public partial class HtmlSanitizationHelper
{
    /// <summary>
    /// Safely sanitize HTML content while preserving layout-critical elements and attributes
    /// </summary>
    /// <param name="html">The HTML to sanitize</param>
    /// <returns>Sanitized HTML content</returns>
    public static string SanitizeHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
            return html;
        
        var sanitizer = GetHtmlSanitizer();
        return sanitizer.Sanitize(html);
    }
    
    /// <summary>
    /// Sanitize a complete document, preserving layout and structure
    /// </summary>
    /// <param name="html">The HTML document to sanitize</param>
    /// <returns>Sanitized document</returns>
    public static string SanitizeDocument(string html)
    {
        if (string.IsNullOrEmpty(html))
            return html;
        
        var sanitizer = GetHtmlSanitizer();
        return sanitizer.SanitizeDocument(html);
    }
    
    /// <summary>
    /// Create a configured HtmlSanitizer that preserves layout while keeping documents safe
    /// </summary>
    private static HtmlSanitizer GetHtmlSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        
        // Configure to preserve layout and structural elements needed for invoices
        sanitizer.AllowedTags.Remove("script");
        sanitizer.AllowedTags.Remove("style");
        sanitizer.AllowedTags.Remove("object");
        sanitizer.AllowedTags.Remove("embed");
        sanitizer.AllowedTags.Remove("form");
        sanitizer.AllowedTags.Remove("input");
        sanitizer.AllowedTags.Remove("button");
        sanitizer.AllowedTags.Remove("textarea");
        sanitizer.AllowedTags.Remove("select");
        sanitizer.AllowedTags.Remove("iframe");
        
        // Preserve layout-critical attributes
        if (!sanitizer.AllowedAttributes.Contains("style"))
            sanitizer.AllowedAttributes.Add("style");
        if (!sanitizer.AllowedAttributes.Contains("class"))
            sanitizer.AllowedAttributes.Add("class");
        if (!sanitizer.AllowedAttributes.Contains("id"))
            sanitizer.AllowedAttributes.Add("id");
        
        // Configure CSS sanitization
        sanitizer.RemovingStyle += (sender, e) =>
        {
            // Be selective about what CSS is removed
            if (e.Reason == RemoveReason.NotAllowedStyle)
            {
                e.Cancel = true; // Keep style properties that are not on the allowed list
            }
        };
        
        // Configure safe schemes
        sanitizer.AllowedSchemes.Clear();
        sanitizer.AllowedSchemes.Add("http");
        sanitizer.AllowedSchemes.Add("https");
        sanitizer.AllowedSchemes.Add("data");
        
        // Remove content from allowed CSS at rules
        sanitizer.AllowedAtRules.Clear();
        
        return sanitizer;
    }
}
