using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PDFInvoice;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Xunit;

namespace PDFInvoice.Tests;

/// <summary>The rules that need the host's services: order tokens, the licence check, the resource keys.</summary>
[Collection("host")]
public class HostRuleTests(SharedHost shared)
{
    private const string PoKey = "Plugins.Payment.PurchaseOrder.PurchaseOrderNumber";

    private static string Item(string name, string value) => $"<item><key>{name}</key><value>{value}</value></item>";

    private static async Task<Dictionary<string, string>> OrderTokensAsync(Order order, int vendorId = 0)
    {
        using var scope = EngineContext.Current.BeginScope();
        var tokens = new List<Token>();
        await EngineContext.Current.Resolve<IMessageTokenProvider>().AddAdditionalOrderTokensAsync(tokens, order, 1,
            new Currency { CurrencyCode = "USD", DisplayLocale = "en-US", Rate = 1 }, vendorId: vendorId);
        return tokens.GroupBy(t => t.Key).ToDictionary(g => g.Key, g => g.Last().Value?.ToString());
    }

    [Theory]
    [InlineData(0, "$110.00", "$10.00", "Gift wrap")]
    [InlineData(7, "", "", "")]
    public async Task VendorCopy_BlanksTheAmountsButTheCurrencyCode(int vendorId, string total, string shipping, string note)
    {
        var tokens = await OrderTokensAsync(new Order { Id = 1, CustomerId = 1, CurrencyRate = 1, OrderTotal = 110, OrderShippingInclTax = 10, CheckoutAttributeDescription = "Gift wrap" }, vendorId);
        Assert.Equal((total, shipping, note, "USD"), (tokens["Order.Total"], tokens["Order.Shipping"], tokens["Order.Note"], tokens["Order.CurrencyCode"]));
        Assert.Equal(vendorId == 0 ? "110.00" : "", tokens["Order.Total_Number"]);
        Assert.Equal("1Z999AA10123456784", tokens["Order.TrackingNumbers"]);
    }

    [Theory]
    [InlineData(null, "Payments.CheckMoneyOrder", "")]
    [InlineData(PoKey, "Payments.CheckMoneyOrder", "PO-1")]
    [InlineData("Your PO number", "Payments.CheckMoneyOrder", "PO-1")]
    [InlineData("Purchase order reference", "Payments.CheckMoneyOrder", "PO-1")]
    [InlineData("Reference", "Payments.PurchaseOrder", "PO-1")]
    [InlineData("Reference", "Payments.CheckMoneyOrder", "")]
    public async Task PurchaseOrderNumber_FromTheOrdersCustomValues(string name, string paymentMethod, string number)
    {
        var xml = name == null ? null : $"<DictionarySerializer>{Item(name, " PO-1 ")}</DictionarySerializer>";
        var tokens = await OrderTokensAsync(new Order { Id = 1, CustomerId = 1, CurrencyRate = 1, CustomValuesXml = xml, PaymentMethodSystemName = paymentMethod });
        Assert.Equal(number, tokens["Order.PurchaseOrderNumber"]);
        Assert.Equal((number != "").ToString(), tokens["Order.IsPurchaseOrder"]);
    }

    [Theory]
    [InlineData("yyyy-MM-dd HH:mm", "2024-03-05 14:30")]
    [InlineData("%", null)]
    [InlineData("", null)]
    public void OrderNoteDate_WithThePattern_AnInvalidOneFallsBack(string pattern, string expected)
    {
        using var scope = EngineContext.Current.BeginScope();
        var note = new OrderNote { Note = "Ring twice\nplease", CreatedOnUtc = new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Utc) };
        var culture = new CultureInfo("en-US");
        var tokens = new List<Token>();
        EngineContext.Current.Resolve<IMessageTokenProvider>().AddOrderNoteTokens(tokens, note, EngineContext.Current.Resolve<IOrderService>(),
            EngineContext.Current.Resolve<IDateTimeHelper>(), TimeZoneInfo.Utc, culture, pattern);

        //the fall-back is the long date pattern
        Assert.Equal(expected ?? "Tuesday, March 5, 2024", tokens.Single(t => t.Key == "OrderNote.CreatedOn").Value);
        Assert.Equal("Ring twice<br />please", tokens.Single(t => t.Key == "OrderNote.Note").Value);
    }

    /// <summary>The licence server's answer, or none (0: a real client).</summary>
    private sealed class LicenceServer(HttpStatusCode code, string body) : HttpMessageHandler, IHttpClientFactory
    {
        public int Requests { get; private set; }

        public HttpClient CreateClient(string name) => code == 0 ? new HttpClient() : new HttpClient(this, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
        }
    }

    [Theory]
    [InlineData("", "http://licence.test", HttpStatusCode.Forbidden, "{\"message\":\"refused\"}", LicenseStatus.Unregistered)]
    [InlineData("SN-1", "http://licence.test", HttpStatusCode.Forbidden, "{\"message\":\"refused\"}", LicenseStatus.BadSerialNumber)]
    [InlineData("SN-1", "http://licence.test", HttpStatusCode.OK, "not json", LicenseStatus.ContactToSupport)]
    [InlineData("SN-1", "http://licence.test", HttpStatusCode.OK, "{\"status\":\"Lifetime\"}", LicenseStatus.ContactToSupport)]
    [InlineData("SN-1", "http://127.0.0.1:9/license-server", (HttpStatusCode)0, null, LicenseStatus.ContactToSupport)]
    [InlineData("SN-1", null, HttpStatusCode.Forbidden, "{}", LicenseStatus.ContactToSupport)]
    public async Task LicenceCheck_NoSerialRefusalOrError_NeverRegistered(string serial, string url, HttpStatusCode code, string body, LicenseStatus expected)
    {
        using var scope = EngineContext.Current.BeginScope();
        var server = new LicenceServer(code, body);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["PDFInvoice:LicenseServerUrl"] = url }).Build();
        var check = new TestDataPlugin(configuration, server, EngineContext.Current.Resolve<ILocalizationService>(), EngineContext.Current.Resolve<ISettingService>(),
            EngineContext.Current.Resolve<IStoreContext>(), new PDFInvoiceSettings { SerialNumber = serial });

        Assert.Equal(expected, await check.GetLicenseStatusAsync());
        Assert.Equal(serial == "" ? 0 : code == 0 || url == null ? 0 : 1, server.Requests);
        Assert.Equal("", check.GetTrialPeriodEnd());
        Assert.Equal(shared.Host.Scalar("SELECT ResourceValue FROM LocaleStringResource WHERE ResourceName = $0", "plugins.melvevo.pdfinvoice.license." + expected.ToString().ToLowerInvariant()),
            await check.GetMessageAboutLicenceAsync());
        Assert.False(await check.RenewTrialPeriodAsync());
        Assert.Equal(expected, await check.GetLicenseStatusAsync());
    }

    [Fact]
    public void ResourceKeys_EachHasATextAfterInstall_AndTheCodeAsksForNoOther()
    {
        var keys = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "locale-keys.txt")).Where(k => k.Length > 0).ToList();
        var texts = shared.Host.Column("SELECT ResourceName FROM LocaleStringResource WHERE LanguageId = 1 AND ResourceValue <> ''").Cast<string>().ToHashSet();
        Assert.Equal("", string.Join(", ", keys.Where(k => !texts.Contains(k.ToLowerInvariant()))));

        var known = keys.Concat(new[] { "Admin.Configuration.Updated", "Admin.Common.Select", "Admin.Common.All" }).ToHashSet();
        var src = Path.Combine(Host.Repo, "src");
        var asked = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".cshtml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"((?:Admin|Plugins)\\.[A-Za-z0-9_.]+)\"").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        Assert.Contains("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Name.Required", asked);
        //a key built from a prefix ("...License." + status) must have listed keys; the payment plug-ins' names are not this plug-in's resources
        Assert.Equal("", string.Join(", ", asked.Where(k => !known.Contains(k) && !(k.EndsWith('.') && known.Any(x => x.StartsWith(k))) && !k.StartsWith("Plugins.Payment."))));
    }
}
