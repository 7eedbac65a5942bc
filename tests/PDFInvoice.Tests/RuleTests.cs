using MelveVo.Plugin.Misc.PDFInvoice.Extentions;
using MelveVo.Plugin.Misc.PDFInvoice.Helpers;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Nop.Core.Infrastructure;
using Nop.Services.Messages;
using Xunit;

namespace PDFInvoice.Tests;

/// <summary>The rules of the HTML handling the jobs rest on: template parsing, header and footer, sanitizing, image inlining, zip paths, phone masks.</summary>
public class RuleTests
{
    #region TemplateHtmlParser

    [Theory]
    [InlineData("<table><tr title=\"{PRODUCT_NAME}\"><td>%Product.Name%</td></tr></table>", "<tr title=\"{PRODUCT_NAME}\"><td>%Product.Name%</td></tr>")]
    [InlineData("<table><tr title=\"{PRODUCT_NAME}\"><td><table><tr><td>%Product.SKU%</td></tr></table></td></tr><tr><td>total</td></tr></table>",
        "<tr title=\"{PRODUCT_NAME}\"><td><table><tr><td>%Product.SKU%</td></tr></table></td></tr>")]
    [InlineData("<div><span class=\"row\" data-row=\"{PRODUCT_SKU}\">%Product.SKU%</span></div>", "<span class=\"row\" data-row=\"{PRODUCT_SKU}\">%Product.SKU%</span>")]
    [InlineData("<table><tr><td>{PRODUCT_NAME}</td></tr></table>", "")]
    public void ProductRow_IsTheElementWhoseTagHoldsTheMarker(string html, string row) =>
        Assert.Equal(row, TemplateHtmlParser.AutoDetectProductRowTemplate(html));

    [Theory]
    [InlineData("<tr title=\"{ORDER_NOTE}\"><td>%OrderNote.Note%</td></tr>", "<tr title=\"{ORDER_NOTE}\"><td>%OrderNote.Note%</td></tr>")]
    [InlineData("<tr title=\"{ORDER_NOTES}\"><td>%OrderNote.Note%</td></tr>", "<tr title=\"{ORDER_NOTES}\"><td>%OrderNote.Note%</td></tr>")]
    [InlineData("<tr title=\"{PRODUCT_NAME} {ORDER_NOTE}\"><td>both</td></tr>", "")]
    public void NoteRow_IsAMarkedRowThatIsNotTheProductRow(string noteRow, string expected)
    {
        var html = $"<table><tr title=\"{{PRODUCT_NAME}}\"><td>%Product.Name%</td></tr>{noteRow}</table>";
        var productRow = TemplateHtmlParser.AutoDetectProductRowTemplate(html);
        Assert.Equal(expected, TemplateHtmlParser.AutoDetectOrderNoteRowTemplate(html, productRow));
    }

    [Theory]
    [InlineData("<body><head></head><p>x</p></body>", "<body><head></head><p>x</p></body>")]
    [InlineData("<html><body class=\"a\"><p>x</p></body></html>", "<html><body class=\"a\"><head></head><p>x</p></body></html>")]
    [InlineData("<html lang=\"en\"><p>x</p></html>", "<html lang=\"en\"><head></head><body><p>x</p></html>")]
    [InlineData("<div>x</div>", "<html><head></head><body><div>x</div></body></html>")]
    [InlineData("<bodyguard><divider>x</divider></bodyguard>", "<html><head></head><body><div><bodyguard><divider>x</divider></bodyguard></div></body></html>")]
    [InlineData("", "")]
    public void EnsureCompleteDocument_AddsWhatIsMissing(string html, string expected) =>
        Assert.Equal(expected, TemplateHtmlParser.EnsureCompleteDocument(html));

    [Theory]
    [InlineData(" ", false, "Template content cannot be empty.")]
    [InlineData("<p>no placeholder</p>", false, "Template must contain placeholders (e.g., {ORDER_ID}, {COMPANY_INFO}).")]
    [InlineData("<!DOCTYPE html {X}><p>text</p>", false, "Template does not contain valid HTML structure.")]
    [InlineData("<p>{ORDER_ID}</p>", true, "Template structure is valid.")]
    public void ValidateTemplateStructure_RefusesEmptyUnmarkedAndStructureless(string html, bool valid, string message) =>
        Assert.Equal((valid, message), TemplateHtmlParser.ValidateTemplateStructure(html));

    [Theory]
    [InlineData("<table><tr id=\"r\"><td>a</td></tr></table>", "<tr id=\"r\"><td>a</td></tr>", "<table><tr><td>1</td></tr><tr><td>2</td></tr></table>")]
    [InlineData("<table><tr id=\"r\"><td>a</td></tr></table>", "<tr id=\"other\"></tr>", "<table><tr id=\"r\"><td>a</td></tr></table>")]
    [InlineData("<table><tr id=\"r\"><td>a</td></tr></table>", null, "<table><tr id=\"r\"><td>a</td></tr></table>")]
    public void ReplaceProductRows_ReplacesTheRowTemplateOnlyWhereFound(string html, string rowTemplate, string expected) =>
        Assert.Equal(expected, TemplateHtmlParser.ReplaceProductRows(html, "<tr><td>1</td></tr><tr><td>2</td></tr>", rowTemplate));

    [Theory]
    [InlineData("<img src=\"/images/a.png\">", "<img src=\"http://shop.test/images/a.png\">")]
    [InlineData("<a href='css/x.css'>", "<a href='http://shop.test/css/x.css'>")]
    [InlineData("<img src=\"https://cdn.test/a.png\">", "<img src=\"https://cdn.test/a.png\">")]
    [InlineData("<img src=\"data:image/png;base64,AA==\">", "<img src=\"data:image/png;base64,AA==\">")]
    [InlineData("<a href=\"#top\">", "<a href=\"#top\">")]
    public void ConvertRelativeUrls_OnTheStoreUrl(string html, string expected) =>
        Assert.Equal(expected, TemplateHtmlParser.ConvertRelativeUrlsToAbsolute(html, "http://shop.test/"));

    [Theory]
    [InlineData("<p><img src=\"\" alt=\"logo\">x</p>", "<p>x</p>")]
    [InlineData("<p><img alt='logo' src=' '>x</p>", "<p>x</p>")]
    [InlineData("<p><img src=\"a.png\">x</p>", "<p><img src=\"a.png\">x</p>")]
    public void RemoveEmptyImages_DropsImagesWithoutSource(string html, string expected) =>
        Assert.Equal(expected, TemplateHtmlParser.RemoveEmptyImages(html));

    [Fact]
    public void SplitBodyForEditing_KeepsLayoutAttributes_ApplyBodyAttributesPutsThemBack()
    {
        var (content, attributes) = TemplateHtmlParser.SplitBodyForEditing(
            "<html><head></head><body class=\"inv\" style=\"color: red\" dir=\"rtl\" onload=\"x()\"><p>Hi</p></body></html>");
        Assert.Equal("<p>Hi</p>", content);
        Assert.Equal("class=\"inv\" style=\"color: red\" dir=\"rtl\"", attributes);
        Assert.Equal(("<p>Hi</p>", ""), TemplateHtmlParser.SplitBodyForEditing("<p>Hi</p>"));

        var document = TemplateHtmlParser.ApplyBodyAttributes(content, attributes + " onclick=\"y()\"");
        Assert.StartsWith("<html>", document);
        Assert.Matches("<body class=\"inv\" style=\"color: [^\"]+\" dir=\"rtl\">", document);
        Assert.Contains("<p>Hi</p>", document);
        Assert.DoesNotContain("onclick", document);
    }

    #endregion

    #region HeaderFooterExtractor

    [Theory]
    [InlineData(" data-h=\"40\"", 40)]
    [InlineData(" data-h=\"200\"", 25)]
    [InlineData(" data-h=\"0\"", 25)]
    [InlineData(" data-h=\"tall\"", 25)]
    [InlineData("", 25)]
    public void HeaderAndFooterHeight_FromDataH_ElseTheDefault(string attribute, int height)
    {
        var result = HeaderFooterExtractor.Extract($"<html><head><style>p{{color:red}}</style></head><body><div id=\"pdf-page-header\"{attribute}>Head <span id=\"pdfPage\"></span></div><p>Body</p><div id=\"pdf-page-footer\"{attribute}>Foot</div></body></html>");
        Assert.Equal((height, height), (result.HeaderHeightMm, result.FooterHeightMm));
        Assert.DoesNotContain("pdf-page-header", result.Body);
        Assert.DoesNotContain("pdf-page-footer", result.Body);
        Assert.Contains("<p>Body</p>", result.Body);
        Assert.Contains($"height:{height}mm", result.HeaderHtml);
        Assert.Contains("p{color:red}", result.HeaderHtml);
        Assert.Contains("getElementById('pdfPage')", result.HeaderHtml);
        Assert.DoesNotContain("<script>", result.FooterHtml);
    }

    [Fact]
    public void Extract_WithoutMarkers_LeavesTheBody()
    {
        var result = HeaderFooterExtractor.Extract("<p>Body</p>");
        Assert.Equal("<p>Body</p>", result.Body);
        Assert.False(result.HasHeader || result.HasFooter);
    }

    [Theory]
    [InlineData("<div id=\"pdf-page-header\" data-h=\"30\">H</div><p>B</p>", "body{padding-top:32mm!important}")]
    [InlineData("<div id=\"pdf-page-header\" data-h=\"5\">H</div><p>B</p>", "body{padding-top:10mm!important}")]
    [InlineData("<p>B</p><div id=\"pdf-page-footer\">F</div>", "body{padding-bottom:27mm!important}")]
    public void PreviewDocument_PadsTheBodyForHeaderAndFooter(string body, string padding)
    {
        var preview = HeaderFooterExtractor.BuildHtmlPreviewDocument($"<html><head></head><body>{body}</body></html>");
        Assert.Contains(padding, preview);
        Assert.Contains("#pdf-page-header,#pdf-page-footer{display:block!important}", preview);
        Assert.Equal("<p>B</p>", HeaderFooterExtractor.BuildHtmlPreviewDocument("<p>B</p>"));
    }

    #endregion

    [Fact]
    public void Sanitizing_DropsScriptsAndHandlers_KeepsLayout()
    {
        var html = HtmlSanitizationHelper.SanitizeHtml("<table class=\"items\" id=\"t\" style=\"width: 100%; -webkit-print-color-adjust: exact\"><tr title=\"{PRODUCT_NAME}\">"
            + "<td style=\"border: 1px solid\">%Product.Name%</td></tr></table><script>alert(1)</script><a href=\"javascript:alert(1)\" onclick=\"x()\">link</a>"
            + "<iframe src=\"http://evil.test\"></iframe><img src=\"data:image/png;base64,AA==\">");
        Assert.DoesNotContain("script", html);
        Assert.DoesNotContain("onclick", html);
        Assert.DoesNotContain("iframe", html);
        Assert.Contains("<table class=\"items\" id=\"t\" style=\"width: 100%; -webkit-print-color-adjust: exact\">", html);
        Assert.Contains("<tr title=\"{PRODUCT_NAME}\"><td style=\"border: 1px solid\">%Product.Name%</td></tr>", html);
        Assert.Contains("<img src=\"data:image/png;base64,AA==\">", html);
        Assert.Contains("<body><p>x</p></body>", HtmlSanitizationHelper.SanitizeDocument("<html><body><p>x</p><script>y()</script></body></html>"));
    }

    [Theory]
    [InlineData("http://shop.test/images/logo.png", true)]
    [InlineData("/images/logo.png", true)]
    [InlineData("//shop.test:8080/images/logo.png", true)]
    [InlineData("http://other.test/images/logo.png", false)]
    [InlineData("ftp://shop.test/images/logo.png", false)]
    [InlineData("/images/..%2Fsecret.png", false)]
    [InlineData("/images/notes.txt", false)]
    [InlineData("/images/missing.png", false)]
    [InlineData("/css/logo.png", false)]
    public async Task ImageInliner_InlinesOnlyTheStoresLocalImages(string src, bool inlined)
    {
        var root = Path.Combine(Path.GetTempPath(), "inliner-" + Guid.NewGuid().ToString("N"));
        var images = Path.Combine(root, "images");
        Directory.CreateDirectory(images);
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(images, "logo.png"), new byte[] { 1, 2, 3 });
            await File.WriteAllTextAsync(Path.Combine(images, "notes.txt"), "text");
            await File.WriteAllBytesAsync(Path.Combine(root, "secret.png"), new byte[] { 4 });
            var html = $"<p><img alt=\"a>b\" src=\"{src}\"><img data-src=\"/images/./logo.png\"></p>";

            var result = await PdfImageInliner.InlineLocalImagesAsync(html, new HashSet<string> { "shop.test" }, new NopFileProvider(root), images);

            Assert.Equal(inlined ? html.Replace(src, "data:image/png;base64,AQID") : html, result);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task ImageInliner_QuotesAnUnquotedSource()
    {
        var root = Path.Combine(Path.GetTempPath(), "inliner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        await File.WriteAllBytesAsync(Path.Combine(root, "a.gif"), new byte[] { 1 });
        var result = await PdfImageInliner.InlineLocalImagesAsync("<img src=/images/a.gif alt=x>", new HashSet<string>(), new NopFileProvider(root), root);
        Directory.Delete(root, true);
        Assert.Equal("<img src=\"data:image/gif;base64,AQ==\" alt=x>", result);
    }

    [Theory]
    [InlineData("lib/libwkhtmltox.so", true)]
    [InlineData("lib/../../libwkhtmltox.so", false)]
    [InlineData("lib\\..\\..\\libwkhtmltox.so", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(".", false)]
    [InlineData("", false)]
    public void ZipEntry_MustLandInsideTheFolder(string entry, bool valid) =>
        Assert.Equal(valid, WkHtmlLibraryExtentions.ValidateZipEntryPath(Path.Combine(Path.GetTempPath(), "wkhtmltox"), entry));

    [Theory]
    [InlineData("600 700 800", "###-###-###", "600-700-800")]
    [InlineData("+48 600-700-800", "### ### ###;+## ### ### ###", "+48 600 700 800")]
    [InlineData("600700800", "(###) ###-####", "600700800")]
    [InlineData("600 700 80x", "###-###-###", "600 700 80x")]
    [InlineData("600 700 800", "", "600 700 800")]
    public void PhoneMask_FormatsOnlyThePhoneTokensWithAMatchingLine(string raw, string mask, string expected)
    {
        var tokens = new List<Token>
        {
            new("Plugins.Payment.CashOnDelivery.CashOnDelivery.PhoneNumber", raw),
            new("Order.BillingPhoneNumber", raw)
        };
        MessageTokenProviderExtensions.ApplyPhoneFormat(tokens, mask);
        Assert.Equal(expected, tokens[0].Value);
        Assert.Equal(raw, tokens[1].Value);
    }
}
