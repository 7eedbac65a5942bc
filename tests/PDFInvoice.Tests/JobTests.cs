using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Common;
using Xunit;

namespace PDFInvoice.Tests;

/// <summary>One test a job of the plan, through the host stand-in as the admin's browser uses it.</summary>
[Collection("host")]
public class JobTests(SharedHost shared)
{
    private const string Settings = "/Admin/PDFInvoiceSettings/";
    private const string Templates = "/Admin/PDFInvoiceAdmin/";
    private const string Fonts = "/Admin/FontManagement/";
    private static readonly string[] _products = { "Apple MacBook Pro", "Leica T Mirrorless Digital Camera", "Nike Floral Roshe Customized Running Shoes" };

    private Host Host => shared.Host;

    #region Utilities

    /// <summary>A small template: a marker text, the order number and a product row.</summary>
    private static string Html(string marker, string quantityToken = "%Product.Quantity%") =>
        $"<p>{marker} order %Order.OrderNumber%</p><table><tr title=\"{{PRODUCT_NAME}}\"><td>%Product.Name%</td><td>{quantityToken}</td></tr></table>";

    private static (string, string)[] TemplateForm(string name, string html, int type = 1, bool published = false, params (string, string)[] more) =>
        new[]
        {
            ("Name", name), ("TemplateTypeId", type.ToString()), ("LanguageId", "1"), ("StoreId", "1"), ("Published", published ? "true" : "false"),
            ("HtmlTemplate", html), ("DateFormat", ""), ("PhoneNumberFormat", ""), ("BodyAttributes", ""), ("AdminComment", "by a test")
        }.Concat(more).ToArray();

    /// <summary>Creates a template through the Create form; its id.</summary>
    private async Task<long> CreateTemplateAsync(HttpClient client, string name, string html, int type = 1, bool published = false, params (string, string)[] more)
    {
        var response = await client.PostAsync(Templates + "Create", TemplateForm(name, html, type, published, more.Append(("save", "save")).ToArray()));
        Assert.Equal(302, (int)response.StatusCode);
        return (long)Host.Scalar("SELECT MAX(Id) FROM ZENDATRA_INVOICE_PDF WHERE Name = $0", name);
    }

    private static Task<HttpResponseMessage> SaveSettingsAsync(HttpClient client, bool enabled, bool debug = false) =>
        client.PostAsync(Settings + "Configure", ("save", "save"), ("Enabled", enabled.ToString()), ("SerialNumber", ""), ("LogoPictureId", "0"), ("showDebugInfo", debug.ToString()));

    private string Setting(string name) => (string)Host.Scalar("SELECT Value FROM Setting WHERE Name = $0 AND StoreId = 0", name);

    #endregion

    #region Host-called

    [Fact]
    public void Install_CreatesTablesStarterTemplateSettingsResourcesAndActivityTypes()
    {
        var installed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Host.Root, "App_Data", "plugins.json")));
        Assert.Equal("1.13", installed["MelveVo.PDFInvoice"]);
        Assert.Equal(2L, Host.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('ZENDATRA_INVOICE_PDF', 'ZENDATRA_CUSTOM_FONT')"));
        Assert.Equal(1L, Host.Scalar("SELECT COUNT(*) FROM pragma_table_info('ZENDATRA_CUSTOM_FONT') WHERE name = 'SectionName'"));
        Assert.Equal(1L, Host.Scalar("SELECT COUNT(*) FROM ZENDATRA_INVOICE_PDF WHERE Name = 'SyraDex' AND TemplateTypeId = 1 AND Published = 1 AND StoreId = 1 AND LanguageId = 1"));
        Assert.Equal("113", Setting("pdfinvoicesettings.version"));
        Assert.Equal("PDF invoice", Host.Scalar("SELECT ResourceValue FROM LocaleStringResource WHERE ResourceName = 'admin.melvevo.plugin.misc.pdfinvoice.title'"));
        Assert.Equal(4L, Host.Scalar("SELECT COUNT(*) FROM ActivityLogType WHERE SystemKeyword IN ('DownloadInvoice', 'DownloadInvoiceId', 'SendInvoiceToCustomer', 'EditPDFTemplate')"));
    }

    [Fact]
    public void Update_RunsWhenThePluginIsNewerThanTheInstalledVersion()
    {
        var first = new Host();
        try
        {
            _ = first.Services;
            first.Execute("UPDATE Setting SET Value = '112' WHERE Name = 'pdfinvoicesettings.version'");
            first.Execute("DELETE FROM LocaleStringResource WHERE ResourceName = 'admin.melvevo.plugin.misc.pdfinvoice.title'");
            first.Execute("DELETE FROM ActivityLogType WHERE SystemKeyword = 'EditPDFTemplate'");
            first.Stop();
            var state = Path.Combine(first.Root, "App_Data", "plugins.json");
            File.WriteAllText(state, "{\"MelveVo.PDFInvoice\":\"1.12\"}");

            using var second = new Host(first.Root);
            _ = second.Services;
            Assert.Contains("\"1.13\"", File.ReadAllText(state));
            Assert.Equal("113", second.Scalar("SELECT Value FROM Setting WHERE Name = 'pdfinvoicesettings.version'"));
            Assert.Equal(1L, second.Scalar("SELECT COUNT(*) FROM LocaleStringResource WHERE ResourceName = 'admin.melvevo.plugin.misc.pdfinvoice.title'"));
            Assert.Equal(1L, second.Scalar("SELECT COUNT(*) FROM ActivityLogType WHERE SystemKeyword = 'EditPDFTemplate'"));
        }
        finally
        {
            Host.Activate();
        }
    }

    [Fact]
    public async Task Uninstall_RemovesResourcesActivityTypesAndTables()
    {
        var host = new Host();
        try
        {
            var client = host.Client();
            Assert.Equal(302, (int)(await client.PostAsync("/Admin/Plugin/Uninstall", ("systemName", "MelveVo.PDFInvoice"))).StatusCode);
            Assert.Equal(0L, host.Scalar("SELECT COUNT(*) FROM LocaleStringResource WHERE ResourceName LIKE 'admin.melvevo.%' OR ResourceName LIKE 'admin.zendatra.%' OR ResourceName LIKE 'plugins.melvevo.%' OR ResourceName LIKE 'admin.pdfinvoice.%' OR ResourceName LIKE 'plugins.fn.%'"));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(*) FROM LocaleStringResource WHERE ResourceName = 'admin.configuration.updated'"));
            Assert.Equal(0L, host.Scalar("SELECT COUNT(*) FROM ActivityLogType"));
            Assert.Equal(0L, host.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name LIKE 'ZENDATRA%'"));
            Assert.DoesNotContain("MelveVo.PDFInvoice", File.ReadAllText(Path.Combine(host.Root, "App_Data", "plugins.json")));
        }
        finally
        {
            host.Stop();
            Host.Activate();
        }
    }

    [Fact]
    public async Task ConfigureLink_OpensTheConfigurePage()
    {
        var client = Host.Client();
        var response = await client.GetAsync("/Admin/Plugin/Configure?systemName=MelveVo.PDFInvoice");
        Assert.Equal("http://localhost/Admin/PDFInvoiceSettings/Configure", response.Headers.Location?.ToString());
        Assert.Contains("<h1>PDF invoice settings</h1>", await client.FollowAsync(response));
    }

    [Fact]
    public void StartUp_RegistersThePluginsPdfService()
    {
        using var scope = Host.Services.CreateScope();
        Assert.IsType<PdfInfoiceService>(scope.ServiceProvider.GetRequiredService<IPdfService>());
    }

    [Fact]
    public async Task AdminMenu_HasTheFourLinksAndEachOpens()
    {
        var client = Host.CreateClient();
        var menu = await client.GetStringAsync("/Admin");
        foreach (var action in new[] { "ConfigTemplate", "ConfigConfig", "ConfigLogo", "ConfigLog" })
        {
            Assert.Contains($"href=\"/Admin/MelveVoPDFInvoiceAdmin/{action}\"", menu);
            Assert.Equal(200, (int)(await client.GetAsync("/Admin/MelveVoPDFInvoiceAdmin/" + action)).StatusCode);
        }
    }

    [Fact]
    public async Task SystemWarnings_ShowTheLicenceWarning()
    {
        var page = await Host.Client().GetStringAsync("/Admin/Common/Warnings");
        Assert.Contains("MelveVo.PDFInvoice: Unregistered version.", page);
    }

    #endregion

    #region Settings

    [Fact]
    public async Task ConfigurePage_ShowsLicenceStoreUrlLibraryCheckAndOsNote()
    {
        var page = await Host.Client().GetStringAsync(Settings + "Configure");
        Assert.Contains("<span id=\"LicenseStatus\">Unregistered</span>", page);
        Assert.Contains("<span id=\"StoreUrl\">http://localhost/</span>", page);
        Assert.Contains("<span id=\"TrialPeriodEnd\"></span>", page);
        Assert.DoesNotContain("WkHtml to PDF library.", page);
        Assert.Contains("On Linux the PDFs are rendered by the wkhtmltopdf command", page);
        Assert.Contains("name=\"Enabled\"", page);
    }

    [Fact]
    public async Task SaveSettings_StoresThemAndSaysSo()
    {
        var client = Host.Client();
        var response = await SaveSettingsAsync(client, enabled: true, debug: true);
        Assert.Contains("The settings have been updated successfully.", await response.Content.ReadAsStringAsync());
        Assert.Equal("True", Setting("pdfinvoicesettings.enabled"));
        Assert.Equal("True", Setting("pdfinvoicesettings.showdebuginfo"));

        await SaveSettingsAsync(client, enabled: false);
        Assert.Equal("False", Setting("pdfinvoicesettings.enabled"));
        Assert.Equal("False", Setting("pdfinvoicesettings.showdebuginfo"));
    }

    [Fact]
    public async Task LogFile_DownloadsAndClears()
    {
        var client = Host.Client();
        await SaveSettingsAsync(client, enabled: false, debug: true);
        try
        {
            await client.PostAsync(Settings + "ExtendTrial");
            var log = await client.GetAsync(Settings + "GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
            Assert.Contains("Licence server request: POST", await log.Content.ReadAsStringAsync());

            Assert.Equal(302, (int)(await client.PostAsync(Settings + "ClearLogFile")).StatusCode);
            Assert.False(File.Exists(Path.Combine(Host.PluginFolder, "PDFInvoiceLog.txt")));
            Assert.Equal(302, (int)(await client.GetAsync(Settings + "GetLogFile")).StatusCode);
        }
        finally
        {
            await SaveSettingsAsync(client, enabled: false);
        }
    }

    [Fact]
    public async Task DownloadLibraries_FromTheDownloadServers_AnErrorWithoutTheZip()
    {
        var client = Host.Client();
        var page = await client.FollowAsync(await client.PostAsync(Settings + "DownloadLibraries"));
        Assert.Contains("The libraries have been downloaded.", page);
        Assert.DoesNotContain("WkHtml to PDF library.", page);
        Assert.DoesNotContain("TinyMCE library.", page);
        Assert.True(File.Exists(Path.Combine(Host.PluginFolder, "wkhtmltox", "libwkhtmltox.so")));

        var zip = Directory.GetFiles(Host.Downloads, "wkhtmltox-*.zip", SearchOption.AllDirectories).Single();
        File.Move(zip, zip + ".away");
        try
        {
            page = await client.FollowAsync(await client.PostAsync(Settings + "DownloadLibraries"));
            Assert.Contains("WkHtml to PDF library.", page);
            Assert.DoesNotContain("have been downloaded", page);
        }
        finally
        {
            File.Move(zip + ".away", zip);
        }
    }

    [Fact]
    public async Task ExtendTrial_IsRefused()
    {
        var client = Host.Client();
        var page = await client.FollowAsync(await client.PostAsync(Settings + "ExtendTrial"));
        Assert.Contains("The licence server", page);
        Assert.DoesNotContain("Trial period has been renewed", page);
        Assert.Contains("<span id=\"LicenseStatus\">Unregistered</span>", page);
    }

    #endregion

    #region Templates

    [Fact]
    public async Task TemplateList_PageAndGridJsonWithFilters()
    {
        var client = Host.Client();
        Assert.Contains("PDF templates", await client.GetStringAsync(Templates + "List"));

        async Task<JsonElement> GridAsync(int type, int language = 0, int length = 15) =>
            await (await client.PostAsync(Templates + "List", ("SearchTemplateTypeId", type.ToString()), ("SearchStoreId", "0"),
                ("SearchLanguageId", language.ToString()), ("Start", "0"), ("Length", length.ToString()), ("Draw", "7"))).JsonAsync();

        var invoices = await GridAsync(1);
        Assert.Equal("7", invoices.GetProperty("draw").GetString());
        Assert.Contains(invoices.GetProperty("data").EnumerateArray(), t => t.GetProperty("name").GetString() == "SyraDex");
        Assert.All(invoices.GetProperty("data").EnumerateArray(), t => Assert.Equal(1, t.GetProperty("templateTypeId").GetInt32()));
        Assert.All((await GridAsync(2)).GetProperty("data").EnumerateArray(), t => Assert.Equal(2, t.GetProperty("templateTypeId").GetInt32()));
        Assert.Empty((await GridAsync(1, language: 99)).GetProperty("data").EnumerateArray());

        await CreateTemplateAsync(client, "Paging", Html("PAGING"));
        var page = await GridAsync(1, length: 1);
        Assert.Single(page.GetProperty("data").EnumerateArray());
        Assert.True(page.GetProperty("recordsTotal").GetInt32() >= 2);
    }

    [Fact]
    public async Task Create_SavesSanitizedWithRoles_AndRefusesAnEmptyNameOrBadStructure()
    {
        var client = Host.Client();
        Assert.Contains("New Order Invoice", await client.GetStringAsync(Templates + "Create"));
        Assert.Contains("%Shipment.ShipmentNumber%", await client.GetStringAsync(Templates + "Create?templateType=2"));

        var response = await client.PostAsync(Templates + "Create",
            TemplateForm("Created", Html("CREATED") + "<script>alert(1)</script>", more: new[] { ("SelectedCustomerRoleIds", "3"), ("save", "save") }));
        Assert.Equal("/Admin/PDFInvoiceAdmin/List?templateType=1", response.Headers.Location?.ToString());
        Assert.Contains("The PDF template has been added.", await client.FollowAsync(response));
        var id = (long)Host.Scalar("SELECT Id FROM ZENDATRA_INVOICE_PDF WHERE Name = 'Created'");
        var html = (string)Host.Scalar("SELECT HtmlTemplate FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id);
        Assert.Contains("CREATED", html);
        Assert.DoesNotContain("<script", html);
        Assert.Equal(1L, Host.Scalar("SELECT SubjectToAcl FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
        Assert.Equal(3L, Host.Scalar("SELECT CustomerRoleId FROM AclRecord WHERE EntityId = $0 AND EntityName = 'PDFTemplate'", id));

        response = await client.PostAsync(Templates + "Create", TemplateForm("Continued", Html("CONTINUED"), more: new[] { ("save-continue", "save-continue") }));
        Assert.Matches("^/Admin/PDFInvoiceAdmin/Edit/[0-9]+$", response.Headers.Location?.ToString());

        var count = Host.Scalar("SELECT COUNT(*) FROM ZENDATRA_INVOICE_PDF");
        var refused = await client.PostAsync(Templates + "Create", TemplateForm("", Html("NONAME"), more: new[] { ("save", "save") }));
        Assert.Contains("Please provide a name.", await refused.Content.ReadAsStringAsync());
        refused = await client.PostAsync(Templates + "Create", TemplateForm("No placeholders", "<p>plain</p>", more: new[] { ("save", "save") }));
        Assert.Contains("Template must contain placeholders", await refused.Content.ReadAsStringAsync());
        Assert.Equal(count, Host.Scalar("SELECT COUNT(*) FROM ZENDATRA_INVOICE_PDF"));
    }

    [Fact]
    public async Task Edit_ShowsAndSavesTheTemplate()
    {
        var client = Host.Client();
        var id = await CreateTemplateAsync(client, "Before edit", Html("EDIT"));
        Assert.Contains("value=\"Before edit\"", await client.GetStringAsync(Templates + "Edit/" + id));

        var response = await client.PostAsync(Templates + "Edit/" + id, TemplateForm("After edit", Html("EDITED"), more: new[] { ("Id", id.ToString()), ("save-continue", "save-continue") }));
        Assert.Equal($"/Admin/PDFInvoiceAdmin/Edit/{id}", response.Headers.Location?.ToString());
        Assert.Contains("The PDF template has been updated.", await client.FollowAsync(response));
        Assert.Equal("After edit", Host.Scalar("SELECT Name FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
        Assert.Contains("EDITED", (string)Host.Scalar("SELECT HtmlTemplate FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
        Assert.Equal(1L, Host.Scalar("SELECT COUNT(*) FROM ActivityLog WHERE EntityId = $0 AND EntityName = 'PDFTemplate'", id));
    }

    [Fact]
    public async Task Delete_RemovesTheTemplate()
    {
        var client = Host.Client();
        var id = await CreateTemplateAsync(client, "To delete", Html("DELETE"));
        var response = await client.PostAsync(Templates + "Delete", ("id", id.ToString()));
        Assert.Contains("The PDF template has been deleted.", await client.FollowAsync(response));
        Assert.Equal(0L, Host.Scalar("SELECT COUNT(*) FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
    }

    [Fact]
    public async Task LoadPreconfiguredTemplate_IntoCreateAndIntoEdit()
    {
        var client = Host.Client();
        var page = await (await client.PostAsync(Templates + "Create", TemplateForm("Load", Html("LOAD"), more: new[] { ("PreconfiguredTemplate", "Small"), ("loadtemplate", "loadtemplate") }))).Content.ReadAsStringAsync();
        Assert.Contains("The preconfigured template has been loaded.", page);
        Assert.Contains("max-height: 40px", page);

        var id = await CreateTemplateAsync(client, "Load into edit", Html("LOADEDIT"));
        var response = await client.PostAsync(Templates + "Edit/" + id, TemplateForm("Load into edit", Html("LOADEDIT"), more: new[] { ("Id", id.ToString()), ("PreconfiguredTemplate", "Simple"), ("loadtemplate", "loadtemplate") }));
        Assert.Contains("The preconfigured template has been loaded.", await client.FollowAsync(response));
        Assert.Equal("Simple", Host.Scalar("SELECT Name FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
        Assert.Contains("font-size: 22px", (string)Host.Scalar("SELECT HtmlTemplate FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id));
    }

    [Fact]
    public async Task SaveAsAndDeletePreconfiguredTemplate_DefaultsAndTheLastOneProtected()
    {
        var client = Host.Client();
        var folder = Path.Combine(Host.PluginFolder, "Admin", "PreConfiguredTemplates");
        var id = await CreateTemplateAsync(client, "Save as", Html("SAVEAS"));

        async Task<JsonElement> SaveAsync(bool overwrite = false) =>
            await (await client.PostAsync(Templates + "SaveAsTemplate", ("id", id.ToString()), ("templateName", "Mine"), ("overwrite", overwrite.ToString()))).JsonAsync();
        async Task<JsonElement> DeleteAsync(string name) =>
            await (await client.PostAsync(Templates + "DeletePreconfiguredTemplate", ("templateName", name))).JsonAsync();

        Assert.True((await SaveAsync()).GetProperty("success").GetBoolean());
        Assert.Contains("SAVEAS", File.ReadAllText(Path.Combine(folder, "Mine.html")));
        Assert.Contains("already exists", (await SaveAsync()).GetProperty("message").GetString());
        Assert.True((await SaveAsync(overwrite: true)).GetProperty("success").GetBoolean());

        var refused = await DeleteAsync("Simple");
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Contains("cannot be deleted", refused.GetProperty("message").GetString());

        var defaults = new[] { "Simple", "Full", "Small" };
        foreach (var name in defaults)
            File.Move(Path.Combine(folder, name + ".html"), Path.Combine(Host.Root, name + ".html"));
        try
        {
            Assert.False((await DeleteAsync("Mine")).GetProperty("success").GetBoolean());
        }
        finally
        {
            foreach (var name in defaults)
                File.Move(Path.Combine(Host.Root, name + ".html"), Path.Combine(folder, name + ".html"));
        }

        Assert.True((await DeleteAsync("Mine")).GetProperty("success").GetBoolean());
        Assert.False(File.Exists(Path.Combine(folder, "Mine.html")));
    }

    [Fact]
    public async Task PreviewHtml_FillsTokensAndProductRows()
    {
        var client = Host.Client();
        var id = await CreateTemplateAsync(client, "Preview HTML", Html("PREVIEWHTML"));
        var response = await client.GetAsync(Templates + "PreviewHTML/" + id);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("PREVIEWHTML order 1001", html);
        Assert.All(_products, product => Assert.Contains($"<td>{product}</td>", html));
        Assert.DoesNotContain("%Product.Name%", html);
    }

    [Fact]
    public async Task PreviewPdf_RendersTheTemplate()
    {
        var client = Host.Client();
        var id = await CreateTemplateAsync(client, "Preview PDF", Html("PREVIEWPDF"));
        var text = await (await client.GetAsync(Templates + "PreviewPDF/" + id)).PdfTextAsync();
        Assert.Contains("PREVIEWPDF order 1001", text);
        Assert.All(_products, product => Assert.Contains(product, text));
    }

    [Fact]
    public async Task TokenPreview_GivesTheLogoUrl()
    {
        var client = Host.Client();
        var logo = await (await client.GetAsync(Templates + "GetTokenPreviewValue?tokenName=%25logo%25")).JsonAsync();
        Assert.True(logo.GetProperty("success").GetBoolean());
        Assert.Matches("^http://localhost/images/[0-9]+_logo\\.png$", logo.GetProperty("value").GetString());
        Assert.False((await (await client.GetAsync(Templates + "GetTokenPreviewValue?tokenName=%25other%25")).JsonAsync()).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ExportAndImport_OfAnHtmlFile()
    {
        var client = Host.Client();
        var id = await CreateTemplateAsync(client, "Export me", Html("EXPORT"));
        var export = await client.GetAsync(Templates + "ExportTemplate/" + id);
        Assert.Equal($"Export me_{id}.html", export.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        Assert.Equal(Host.Scalar("SELECT HtmlTemplate FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id), await export.Content.ReadAsStringAsync());

        var file = System.Text.Encoding.UTF8.GetBytes("<html><body><p>{X} IMPORTED %Order.OrderNumber%</p><script>alert(1)</script></body></html>");
        var imported = await (await client.UploadAsync(Templates + "ImportTemplate", "file", "template.html", file, ("id", id.ToString()))).JsonAsync();
        Assert.True(imported.GetProperty("success").GetBoolean());
        var html = (string)Host.Scalar("SELECT HtmlTemplate FROM ZENDATRA_INVOICE_PDF WHERE Id = $0", id);
        Assert.Contains("IMPORTED", html);
        Assert.DoesNotContain("<script", html);

        var refused = await (await client.UploadAsync(Templates + "ImportTemplate", "file", "template.txt", file, ("id", id.ToString()))).JsonAsync();
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Contains("Only .html files can be imported.", refused.GetProperty("message").GetString());
    }

    #endregion

    #region Fonts

    [Fact]
    public async Task FontPage_ShowsSystemFontsAndLimits()
    {
        var page = await Host.Client().GetStringAsync(Fonts + "Manage");
        Assert.Contains("System fonts", page);
        Assert.Contains("<td>Times New Roman</td>", page);
        Assert.Contains(".ttf, .otf, .woff, .woff2", page);
    }

    [Fact]
    public async Task Font_UploadCheckedSwitchedAndDeleted_ActiveOnesEmbedded()
    {
        var client = Host.Client();
        async Task<JsonElement> UploadAsync(string fileName, byte[] bytes) =>
            await (await client.UploadAsync(Fonts + "UploadFont", "fontFile", fileName, bytes)).JsonAsync();
        var syraDex = Templates + "PreviewHTML/" + Host.Scalar("SELECT MIN(Id) FROM ZENDATRA_INVOICE_PDF WHERE Name = 'SyraDex'");

        Assert.Contains("not a valid font file", (await UploadAsync("Fake.ttf", "not a font"u8.ToArray())).GetProperty("message").GetString());
        Assert.False((await UploadAsync("Fake.exe", new byte[] { 0, 1, 0, 0, 9 })).GetProperty("success").GetBoolean());
        Assert.True((await UploadAsync("TestFont.ttf", new byte[] { 0, 1, 0, 0, 9, 9, 9, 9 })).GetProperty("success").GetBoolean());
        var fontId = (long)Host.Scalar("SELECT Id FROM ZENDATRA_CUSTOM_FONT WHERE FontName = 'TestFont'");
        Assert.True(File.Exists(Path.Combine(Host.PluginFolder, "Styles", "Fonts", "TestFont.ttf")));
        Assert.Contains("font-family: 'TestFont'", await client.GetStringAsync(syraDex));

        var toggled = await (await client.PostAsync(Fonts + "ToggleFontStatus", ("fontId", fontId.ToString()))).JsonAsync();
        Assert.False(toggled.GetProperty("isActive").GetBoolean());
        Assert.DoesNotContain("font-family: 'TestFont'", await client.GetStringAsync(syraDex));

        Assert.True((await (await client.PostAsync(Fonts + "DeleteFont", ("fontId", fontId.ToString()))).JsonAsync()).GetProperty("success").GetBoolean());
        Assert.Equal(0L, Host.Scalar("SELECT COUNT(*) FROM ZENDATRA_CUSTOM_FONT WHERE Id = $0", fontId));
        Assert.False(File.Exists(Path.Combine(Host.PluginFolder, "Styles", "Fonts", "TestFont.ttf")));
    }

    #endregion

    #region PDF

    [Fact]
    public async Task PrintInvoice_FromTheTemplateWhenEnabled_TheHostsOwnWhenDisabled()
    {
        var client = Host.Client();
        var restricted = await CreateTemplateAsync(client, "Wholesale only", Html("WHOLESALE"), 1, true, ("SelectedCustomerRoleIds", "3"));
        try
        {
            await SaveSettingsAsync(client, enabled: true);
            var text = await (await client.GetAsync("/Admin/Order/PdfInvoice/1")).PdfTextAsync();
            Assert.Contains("1001", text);
            Assert.All(_products, product => Assert.Contains(product, text));
            Assert.Contains("Unregistered version", text);
            Assert.DoesNotContain("WHOLESALE", text);
            var noteDate = DateTime.Parse((string)Host.Scalar("SELECT CreatedOnUtc FROM OrderNote"), CultureInfo.InvariantCulture);
            Assert.Contains(noteDate.ToString("D", new CultureInfo("en-US")), text.ReplaceLineEndings(" "));

            Host.Execute("UPDATE ZENDATRA_INVOICE_PDF SET DateFormat = 'yyyy-MM-dd' WHERE Name = 'SyraDex'");
            Host.Execute("UPDATE Address SET Company = 'Steve [[DOCROOT]] Company' WHERE Id = 1");
            text = await (await client.GetAsync("/Admin/Order/PdfInvoice/1")).PdfTextAsync();
            Assert.Matches(@"Date: \d{4}-\d{2}-\d{2}", text);
            Assert.Contains("Steve [[DOCROOT]] Company", text);
            Assert.All(_products, product => Assert.Contains(product, text));

            await SaveSettingsAsync(client, enabled: false);
            text = await (await client.GetAsync("/Admin/Order/PdfInvoice/1")).PdfTextAsync();
            Assert.Contains("Order #1001", text);
            Assert.DoesNotContain("Unregistered version", text);
        }
        finally
        {
            Host.Execute("UPDATE ZENDATRA_INVOICE_PDF SET DateFormat = NULL WHERE Name = 'SyraDex'");
            Host.Execute("UPDATE Address SET Company = 'Steve Company' WHERE Id = 1");
            await SaveSettingsAsync(client, enabled: false);
            await client.PostAsync(Templates + "Delete", ("id", restricted.ToString()));
        }
    }

    [Fact]
    public async Task PrintPackingSlip_FromThePackingSlipTemplate_TheHostsOwnWithoutOne()
    {
        var client = Host.Client();
        await SaveSettingsAsync(client, enabled: true);
        long id = 0;
        try
        {
            Assert.Contains("Packing slip: shipment #1, order #1001", await (await client.GetAsync("/Admin/Order/PdfPackagingSlip/1")).PdfTextAsync());

            id = await CreateTemplateAsync(client, "Slip", Html("SLIP", "%ShipmentItem.Quantity%") + "<p>%Shipment.TrackingNumber%</p>", type: 2, published: true);
            var text = await (await client.GetAsync("/Admin/Order/PdfPackagingSlip/1")).PdfTextAsync();
            Assert.Contains("SLIP order 1001", text);
            Assert.Contains("1Z999AA10123456784", text);
            Assert.Contains(_products[0], text);
            Assert.Contains(_products[1], text);
            Assert.DoesNotContain(_products[2], text);
            Assert.Contains("Unregistered version", text);
        }
        finally
        {
            await SaveSettingsAsync(client, enabled: false);
            await client.PostAsync(Templates + "Delete", ("id", id.ToString()));
        }
    }

    #endregion

    [Fact]
    public void Example_PrintsTheAutoDetectionResults()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            MelveVo.Plugin.Misc.PDFInvoice.Example.AutoDetectionTest.Main(Array.Empty<string>());
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("=== ProductRow Auto-Detection Test ===", output.ToString());
        Assert.Contains("Test 3: No foreach product cycle", output.ToString());
        Assert.Contains("Auto-detected: True (expected: true)", output.ToString());
    }
}
