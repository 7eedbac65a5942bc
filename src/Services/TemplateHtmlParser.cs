using System.Net;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using MelveVo.Plugin.Misc.PDFInvoice.Helpers;
using MelveVo.Plugin.Misc.PDFInvoice.Models;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public static class TemplateHtmlParser
{
    // ==================== HTML PARSING ====================

    private static readonly string[] PreservedBodyAttributes = ["class", "style", "dir"];

    /// <summary>
    /// Splits HTML into inner body content (for TinyMCE/editor) and preserved attributes
    /// (class, style, dir) that define template layout on the body element.
    /// </summary>
    public static (string EditableContent, string BodyAttributes) SplitBodyForEditing(string htmlContent)
    {
        if (string.IsNullOrWhiteSpace(htmlContent) || htmlContent.IndexOf("<body", StringComparison.OrdinalIgnoreCase) < 0)
            return (htmlContent, string.Empty);

        try
        {
            var parser = new HtmlParser();
            var document = parser.ParseDocument(htmlContent);
            var body = document.Body;
            if (body == null)
                return (htmlContent, string.Empty);

            var attrParts = body.Attributes
                .Where(a => PreservedBodyAttributes.Contains(a.Name))
                .Select(a => $"{a.Name}=\"{WebUtility.HtmlEncode(a.Value)}\"");

            var bodyAttributes = string.Join(" ", attrParts);
            return (body.InnerHtml, bodyAttributes);
        }
        catch (Exception)
        {
            return (htmlContent, string.Empty);
        }
    }

    /// <summary>
    /// Applies saved body attributes (class, style, dir) onto the &lt;body&gt; element.
    /// Returns the full document ready for rendering.
    /// </summary>
    public static string ApplyBodyAttributes(string htmlFragment, string bodyAttributes)
    {
        if (string.IsNullOrWhiteSpace(htmlFragment))
            return htmlFragment;

        var result = htmlFragment;

        if (!string.IsNullOrWhiteSpace(bodyAttributes))
        {
            try
            {
                var sanitizedAttrs = HtmlSanitizationHelper.SanitizeHtml($"<div {bodyAttributes}></div>");
                var parser = new HtmlParser();

                var attrDoc = parser.ParseDocument(sanitizedAttrs);
                var holder = attrDoc.QuerySelector("div");

                if (holder != null && holder.Attributes.Any())
                {
                    var fullDoc = parser.ParseDocument(htmlFragment);
                    if (fullDoc.Body != null)
                    {
                        foreach (var attr in holder.Attributes)
                        {
                            if (PreservedBodyAttributes.Contains(attr.Name))
                                fullDoc.Body.SetAttribute(attr.Name, attr.Value);
                        }

                        result = fullDoc.DocumentElement!.OuterHtml;
                    }
                }
            }
            catch (Exception)
            {
                result = htmlFragment;
            }
        }

        result = EnsureCompleteDocument(result);

        if (!result.TrimStart().StartsWith("<html", StringComparison.OrdinalIgnoreCase) &&
            !result.TrimStart().StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase))
            result = "<html>" + result;

        return result;
    }

    /// <summary>
    /// Ensures HTML has proper document structure (html > head + body).
    /// Handles cases where template was saved as a fragment without body tags.
    /// </summary>
    public static string EnsureCompleteDocument(string htmlContent)
    {
        if (string.IsNullOrWhiteSpace(htmlContent))
            return htmlContent;

        int bodyIdx = FindHtmlTag(htmlContent, "body");
        if (bodyIdx >= 0)
        {
            int bodyCloseIdx = htmlContent.IndexOf("</body>", bodyIdx, StringComparison.OrdinalIgnoreCase);
            int bodyEnd = bodyCloseIdx > bodyIdx ? bodyCloseIdx : htmlContent.Length;
            if (htmlContent.IndexOf("<head", 0, bodyEnd, StringComparison.OrdinalIgnoreCase) >= 0)
                return htmlContent;

            int bodyTagCloseIdx = htmlContent.IndexOf('>', bodyIdx);
            if (bodyTagCloseIdx >= 0)
                return htmlContent.Insert(bodyTagCloseIdx + 1, "<head></head>");
            return htmlContent;
        }

        int htmlIdx = FindHtmlTag(htmlContent, "html");
        if (htmlIdx >= 0)
        {
            int htmlTagCloseIdx = htmlContent.IndexOf('>', htmlIdx);
            if (htmlTagCloseIdx >= 0)
                return htmlContent.Insert(htmlTagCloseIdx + 1, "<head></head><body>");
            return htmlContent;
        }

        if (FindHtmlTag(htmlContent, "div") >= 0)
            return "<html><head></head><body>" + htmlContent + "</body></html>";

        return "<html><head></head><body><div>" + htmlContent + "</div></body></html>";
    }

    /// <summary>Find an HTML opening tag (excluding closing tags).</summary>
    private static int FindHtmlTag(string html, string tagName)
    {
        int start = 0;
        while (true)
        {
            int idx = html.IndexOf("<" + tagName, start, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return -1;

            int afterTag = idx + tagName.Length + 1;
            if (afterTag >= html.Length || html[afterTag] == '>' || html[afterTag] == '/' || char.IsWhiteSpace(html[afterTag]))
                return idx;

            start = afterTag;
        }
    }

    /// <summary>
    /// Normalizes HTML through the parser, normalizing whitespace and attribute ordering.
    /// </summary>
    public static string NormalizeHtml(string htmlContent)
    {
        if (string.IsNullOrWhiteSpace(htmlContent))
            return htmlContent;

        try
        {
            var parser = new HtmlParser();
            var document = parser.ParseDocument(htmlContent);
            return document.DocumentElement.OuterHtml;
        }
        catch (Exception)
        {
            return htmlContent;
        }
    }

    // ==================== TEMPLATE AUTO-DETECTION ====================

    private static readonly Regex ProductRowRegex = new(
        @"<[a-z][a-z0-9-]*\s[^>]*(?:\{PRODUCT_NAME\}|\{PRODUCT_SKU\})[^>]*>.*?</[a-z][a-z0-9-]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OrderNoteRowRegex = new(
        @"<([a-z][a-z0-9-]*)\s[^>]*(?:\{ORDER_NOTES\}|\{ORDER_NOTE\})[^>]*>.*?</\1>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Matches opening (empty group 1) and closing (group 1 = "/") table row tags
    private static readonly Regex OpenOrCloseTrRegex = new(
        @"<(/?)tr\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _emptyImgRegex = new(
        @"<img\b[^>]*\bsrc\s*=\s*([""'])\s*\1[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Auto-detects the product row template from the given HTML template content.</summary>
    public static string AutoDetectProductRowTemplate(string htmlContent)
    {
        return AutoDetectTemplate(htmlContent, ProductRowRegex, "products", null);
    }

    /// <summary>Auto-detects the order note row template from the given HTML template content.</summary>
    public static string AutoDetectOrderNoteRowTemplate(string htmlContent, string productRowTemplate)
    {
        return AutoDetectTemplate(htmlContent, OrderNoteRowRegex, "order-notes",
            rowHtml => !ProductRowRegex.IsMatch(rowHtml) &&
                       (string.IsNullOrEmpty(productRowTemplate) ||
                        (!rowHtml.Contains(productRowTemplate, StringComparison.Ordinal) &&
                         !productRowTemplate.Contains(rowHtml, StringComparison.Ordinal))));
    }

    /// <summary>
    /// Shared detection used by both product and order note row templates.
    /// Returns the first element (or whole table row) matching the template regex
    /// and the optional predicate.
    /// </summary>
    private static string AutoDetectTemplate(string htmlContent, Regex templateRegex, string templateKind,
        Func<string, bool>? predicate)
    {
        if (string.IsNullOrWhiteSpace(htmlContent))
            return string.Empty;

        try
        {
            var parser = new HtmlParser(new HtmlParserOptions { IsKeepingSourceReferences = true });
            var document = parser.ParseDocument(htmlContent);
            var all = document.QuerySelectorAll("*");

            foreach (var candidate in all)
            {
                string rowHtml = ResolveRowHtml(htmlContent, candidate) ?? candidate.OuterHtml;
                if (templateRegex.Match(rowHtml) is { Success: true, Index: 0 } && (predicate == null || predicate(rowHtml)))
                    return rowHtml;
            }
        }
        catch (Exception)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Resolves the exact source substring of an AngleSharp element using its source reference.
    /// </summary>
    private static string? ResolveRowHtml(string htmlContent, IElement element)
    {
        var sourceRefPos = element.SourceReference?.Position;
        if (sourceRefPos is null)
            return null;

        int startIdx = sourceRefPos.Value.Index;
        if (startIdx < 0 || startIdx >= htmlContent.Length)
            return null;

        if (htmlContent[startIdx] != '<')
        {
            startIdx = htmlContent.LastIndexOf('<', startIdx);
            if (startIdx < 0)
                return null;
        }

        if (string.Compare(htmlContent, startIdx, "<tr", 0, 3, StringComparison.OrdinalIgnoreCase) != 0)
            return null;

        int depth = 0;
        for (Match m = OpenOrCloseTrRegex.Match(htmlContent, startIdx); m.Success; m = m.NextMatch())
        {
            depth += m.Groups[1].Value.Length == 0 ? 1 : -1;
            if (depth == 0)
            {
                int closeIdx = htmlContent.IndexOf('>', m.Index);
                return closeIdx >= 0 ? htmlContent[startIdx..(closeIdx + 1)] : null;
            }
        }

        return null;
    }


    /// <summary>
    /// Validates HTML template structure.
    /// </summary>
    public static (bool IsValid, string Message) ValidateTemplateStructure(string htmlContent)
    {
        if (string.IsNullOrWhiteSpace(htmlContent))
            return (false, "Template content cannot be empty.");

        try
        {
            var placeholderRegex = new Regex(@"\{[^}]+\}", RegexOptions.IgnoreCase);

            if (!placeholderRegex.IsMatch(htmlContent))
                return (false, "Template must contain placeholders (e.g., {ORDER_ID}, {COMPANY_INFO}).");

            var parser = new HtmlParser();
            var document = parser.ParseDocument(htmlContent);
            var elements = document.QuerySelectorAll("*");

            bool hasValidElement = false;
            foreach (var element in elements)
            {
                if (placeholderRegex.IsMatch(element.OuterHtml))
                {
                    hasValidElement = true;
                    break;
                }
            }

            if (!hasValidElement)
                return (false, "Template does not contain valid HTML structure.");

            return (true, "Template structure is valid.");
        }
        catch (Exception ex)
        {
            return (false, $"Template structure validation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Replaces product rows in template - finds original template in htmlContent and replaces it.
    /// </summary>
    public static string ReplaceProductRows(string htmlTemplate, string productRowsHtml, string? originalProductRowTemplate = null)
    {
        if (string.IsNullOrWhiteSpace(htmlTemplate))
            return htmlTemplate;

        if (!string.IsNullOrWhiteSpace(originalProductRowTemplate))
        {
            int idx = htmlTemplate.IndexOf(originalProductRowTemplate, StringComparison.Ordinal);
            if (idx >= 0)
            {
                string before = htmlTemplate[..idx];
                string after = htmlTemplate[(idx + originalProductRowTemplate.Length)..];
                return before + productRowsHtml + after;
            }
        }

        return htmlTemplate;
    }

    /// <summary>
    /// Populates PDFTemplateModel from HTML content. Only stores the HTML template content.
    /// </summary>
    public static void PopulateModelFromHtml(PDFTemplateModel model, string htmlContent)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        model.HtmlTemplate = htmlContent ?? string.Empty;
    }

    /// <summary>
    /// Builds HTML template from model. Returns the HTML content directly.
    /// </summary>
    public static string BuildHtmlFromModel(PDFTemplateModel model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));
        return model.HtmlTemplate ?? string.Empty;
    }

    /// <summary>
    /// Removes empty image tags (img with empty or null src).
    /// </summary>
    public static string RemoveEmptyImages(string htmlContent)
    {
        if (string.IsNullOrEmpty(htmlContent))
            return htmlContent;

        // Regex to match img tags with empty or whitespace-only src attribute
        return _emptyImgRegex.Replace(htmlContent, string.Empty);
    }

    /// <summary>
    /// Converts relative URLs (e.g. src="/images/...", src="images/...") to absolute URLs.
    /// Uses the provided base URL (typically store URL). Skips existing absolute URLs and data: protocols.
    /// </summary>
    public static string ConvertRelativeUrlsToAbsolute(string htmlContent, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(htmlContent) || string.IsNullOrWhiteSpace(baseUrl))
            return htmlContent;

        baseUrl = baseUrl.TrimEnd('/');
        var regex = new Regex(@"(?:href|src)\s*=\s*([""'])([^""']+)\1", RegexOptions.IgnoreCase);

        return regex.Replace(htmlContent, match =>
        {
            var original = match.Value;
            var quote = match.Groups[1].Value;
            var rawUrl = match.Groups[2].Value;

            // Skip absolute and protocol-relative URLs, mail and phone links, data URIs and anchors
            if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("//") ||
                rawUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("#"))
                return original;

            string absolute;
            if (rawUrl.StartsWith("/"))
                absolute = baseUrl + rawUrl;
            else
                absolute = baseUrl + "/" + rawUrl;

            return original.Replace(quote + rawUrl + quote, quote + absolute + quote);
        });
    }
}
