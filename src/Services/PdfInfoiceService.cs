/*
 * Turns an order, or one of its shipments, into an invoice or packaging-slip PDF. It fills a
 * stored HTML template with message tokens and hands the result to a DinkToPdf converter. The two
 * overrides fall back to the base PDF rendering when the plugin is disabled, the license status is
 * expired, or no matching template exists; otherwise they call
 * PrintOrdersToPdfUsingPDFTemplateAsync. That method resolves store, language and template, builds
 * the HTML through PrintOrdersToHTMLUsingPDFTemplateAsync and BuildInvoiceHtmlAsync, inlines local
 * images, and moves any header and footer into temporary files. It then converts, writes the bytes
 * to the caller's stream and deletes those files. Debug output throughout depends on the
 * showDebugInfo setting read at construction.
 */
namespace MelveVo.Plugin.Misc.PDFInvoice.Services
{
    using MelveVo.Plugin.Misc.PDFInvoice.Domain;
    using global::Nop.Core;
    using global::Nop.Core.Domain.Catalog;
    using global::Nop.Core.Domain.Common;
    using global::Nop.Core.Domain.Directory;
    using global::Nop.Core.Domain.Localization;
    using global::Nop.Core.Domain.Media;
    using global::Nop.Core.Domain.Messages;
    using global::Nop.Core.Domain.Orders;
    using global::Nop.Core.Domain.Shipping;
    using global::Nop.Core.Domain.Stores;
    using global::Nop.Core.Domain.Tax;
    using global::Nop.Core.Domain.Vendors;
    using global::Nop.Core.Infrastructure;
    using global::Nop.Services.Attributes;
    using global::Nop.Services.Catalog;
    using global::Nop.Services.Common;
    using global::Nop.Services.Configuration;
    using global::Nop.Services.Directory;
    using global::Nop.Services.Helpers;
    using global::Nop.Services.Html;
    using global::Nop.Services.Localization;
    using global::Nop.Services.Media;
    using global::Nop.Services.Messages;
    using global::Nop.Services.Orders;
    using global::Nop.Services.Payments;
    using global::Nop.Services.Security;
    using global::Nop.Services.Shipping;
    using global::Nop.Services.Stores;
    using global::Nop.Services.Vendors;
    using DinkToPdf;
    using DinkToPdf.Contracts;
    using DinkToPdf.EventDefinitions;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides PDF invoices and packaging slips built from PDF templates
    /// </summary>
    public class PdfInfoiceService : PdfService
    {
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly ITokenizer _tokenizer;
        private readonly IPDFTemplateService _pdfTemplateService;
        private readonly PDFInvoiceSettings _pdfInvoiceSettings;
        private readonly global::Nop.Services.Logging.ILogger _logger;
        private readonly ICustomFontService _customFontService;
        /// <summary>
        /// The converter instance is shared across calls, so the Warning and Error handlers
        /// attached during a conversion filter events by document reference.
        /// </summary>
        private readonly DinkToPdf.Contracts.IConverter _converter;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Captured once in the constructor, so a later change to showDebugInfo is not seen by an
        /// existing instance of this service.
        /// </summary>
        private readonly bool _debugEnabled;
        /// <summary>
        /// Receives every debug message written through LogDebugAsync; when it is null, debug
        /// output is silently dropped even if debugging is enabled.
        /// </summary>
        private readonly ZENDATRALogger _fnsLogger;

        /// <summary>
        /// Most services, such as _storeService, _orderService and _fileProvider used below, are
        /// handed to the base PdfService and read through its members; only plugin-specific
        /// dependencies are stored here.
        /// </summary>
        public PdfInfoiceService(IMessageTokenProvider messageTokenProvider, ITokenizer tokenizer, AddressSettings addressSettings, CatalogSettings catalogSettings, CurrencySettings currencySettings, IAddressService addressService, IAttributeFormatter<AddressAttribute, AddressAttributeValue> addressAttributeFormatter, ICountryService countryService, ICurrencyService currencyService, IDateTimeHelper dateTimeHelper, IGiftCardService giftCardService, IHtmlFormatter htmlFormatter, ILanguageService languageService, ILocalizationService localizationService, IMeasureService measureService, INopFileProvider fileProvider, IOrderService orderService, IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IPictureService pictureService, IPriceFormatter priceFormatter, IProductService productService, IRewardPointService rewardPointService, ISettingService settingService, IShipmentService shipmentService, IStateProvinceService stateProvinceService, IStoreContext storeContext, IStoreService storeService, IThumbService thumbService, IVendorService vendorService, IWorkContext workContext, MeasureSettings measureSettings, TaxSettings taxSettings, VendorSettings vendorSettings, IPDFTemplateService pdfTemplateService, PDFInvoiceSettings pdfInvoiceSettings, global::Nop.Services.Logging.ILogger logger, ICustomFontService customFontService, DinkToPdf.Contracts.IConverter converter, TestDataPlugin vsn, ZENDATRALogger fnsLogger) : base(addressSettings, catalogSettings, currencySettings, addressService, addressAttributeFormatter, countryService, currencyService, dateTimeHelper, giftCardService, htmlFormatter, languageService, localizationService, measureService, fileProvider, orderService, paymentPluginManager, paymentService, pictureService, priceFormatter, productService, rewardPointService, settingService, shipmentService, stateProvinceService, storeContext, storeService, thumbService, vendorService, workContext, measureSettings, taxSettings, vendorSettings)
        {
            _messageTokenProvider = messageTokenProvider;
            _tokenizer = tokenizer;
            _pdfTemplateService = pdfTemplateService;
            _pdfInvoiceSettings = pdfInvoiceSettings;
            _logger = logger;
            _customFontService = customFontService;
            _converter = converter;
            _testDataPlugin = vsn;
            _debugEnabled = pdfInvoiceSettings.showDebugInfo;
            _fnsLogger = fnsLogger;
        }

        /// <summary>
        /// Writes only when debugging is enabled and the debug logger exists; in every other case
        /// it returns without writing anything, so callers can invoke it freely.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_debugEnabled || _fnsLogger == null)
            {
                return;
            }

            await _fnsLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Resolves the services from the engine container at call time. It prefers the account
        /// configured as default and falls back to the first account in the full list, returning
        /// null when no account exists. The result feeds the store tokens.
        /// </summary>
        private async Task<EmailAccount> GetCurrentEmailAccountAsync()
        {
            var emailAccountService = EngineContext.Current.Resolve<IEmailAccountService>();
            var emailAccountSettings = EngineContext.Current.Resolve<EmailAccountSettings>();

            var emailAccount = await emailAccountService.GetEmailAccountByIdAsync(emailAccountSettings.DefaultEmailAccountId);
            if (emailAccount != null)
            {
                return emailAccount;
            }

            var allAccounts = await emailAccountService.GetAllEmailAccountsAsync();

            return allAccounts.FirstOrDefault();
        }

        /// <summary>
        /// Maps a font file extension to the MIME type of the data URL and the CSS format()
        /// keyword. The comparison is case-insensitive, and a null name gives an empty extension.
        /// For example "Roboto.TTF" becomes ".ttf" and yields ("font/ttf", "truetype"), while
        /// ".eot", an empty or any other extension falls to the opentype default.
        /// </summary>
        private static (string MimeType, string Format) GetFontMimeType(string fileName)
        {
            var extension = System.IO.Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();

            return extension switch
            {
                ".woff2" => ("font/woff2", "woff2"),
                ".woff" => ("font/woff", "woff"),
                ".ttf" => ("font/ttf", "truetype"),
                _ => ("font/otf", "opentype")
            };
        }

        private static string GetFontFamilyName(CustomFont font)
        {
            return (font.FontFamily ?? font.FontName ?? string.Empty)
                .Split(',')[0]
                .Trim()
                .Trim('\'', '"')
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace(";", string.Empty)
                .Replace("{", string.Empty)
                .Replace("}", string.Empty);
        }

        /// <summary>
        /// Collects the host of each store's absolute Url plus every comma-separated entry of its
        /// Hosts field into one case-insensitive set, so "Shop.example" and "shop.example" count
        /// once. The set is passed to PdfImageInliner together with the finished HTML.
        /// </summary>
        private async Task<HashSet<string>> GetConfiguredStoreHostsAsync()
        {
            var stores = await _storeService.GetAllStoresAsync();
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var store in stores)
            {
                // A store Url that is empty or relative fails TryCreate and contributes no host;
                // its Hosts entries are still added.
                if (Uri.TryCreate(store.Url, UriKind.Absolute, out var storeUri))
                {
                    hosts.Add(storeUri.Host);
                }

                foreach (var host in (store.Hosts ?? string.Empty)
                             .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    hosts.Add(host);
                }
            }

            return hosts;
        }

        /// <summary>
        /// A null language is replaced by the customer's language stored on the order. If the
        /// result is missing or unpublished, the working language is used instead. This applies to
        /// a caller-supplied unpublished language too, because the published check runs in every
        /// case.
        /// </summary>
        private async Task<Language> ResolveLanguageAsync(Order order, Language language)
        {
            if (language == null)
            {
                language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
            }

            if (language?.Published != true)
            {
                language = await _workContext.GetWorkingLanguageAsync();
            }

            return language;
        }

        /// <summary>
        /// A null store becomes the current store. That store is kept when the order has no store
        /// (StoreId 0) or belongs to it. Otherwise the order's own store is loaded, with the given
        /// store as fallback if the lookup returns null. Example: current store 1 and order StoreId
        /// 2 load store 2.
        /// </summary>
        private async Task<Store> ResolveStoreAsync(Order order, Store store)
        {
            if (store == null)
            {
                store = await _storeContext.GetCurrentStoreAsync();
            }

            if (order.StoreId == 0 || order.StoreId == store?.Id)
            {
                return store;
            }

            var orderStore = await _storeService.GetStoreByIdAsync(order.StoreId);

            return orderStore ?? store;
        }

        /// <summary>
        /// Returns true only for Expired and TrialExpired, after logging the license message as a
        /// warning; callers then render through the base service. Any other status returns false
        /// here, and non-registered statuses are handled later by the watermark in
        /// BuildInvoiceHtmlAsync.
        /// </summary>
        private async Task<bool> TestLicenseAsync()
        {
            var licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();

            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                await _logger.WarningAsync(await _testDataPlugin.GetMessageAboutLicenceAsync());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first template, in the order the template service supplies them, that is
        /// either not subject to ACL or that the current customer is authorized for. Returns null
        /// when the list is empty or every template is denied.
        /// </summary>
        private async Task<PDFTemplate> GetPdfTemplateAsync(int storeId, int languageId, TemplateType templateType)
        {
            var pdfTemplates = await _pdfTemplateService.GetAllPDFTemplatesAsync(
                new List<int> { (int)templateType },
                storeId,
                languageId,
                0,
                int.MaxValue - 1,
                false);

            foreach (var pdfTemplate in pdfTemplates)
            {
                if (!pdfTemplate.SubjectToAcl)
                {
                    return pdfTemplate;
                }

                // The ACL service is resolved inside the loop, so it is only looked up when an
                // ACL-restricted template is actually met.
                var aclService = EngineContext.Current.Resolve<IAclService>();
                if (await aclService.AuthorizeAsync(pdfTemplate, await _workContext.GetCurrentCustomerAsync()))
                {
                    return pdfTemplate;
                }
            }

            return null;
        }

        /// <summary>
        /// An explicitly passed template is returned unchanged. Otherwise the type follows from
        /// whether a shipment is given, and a failed lookup throws ArgumentNullException instead of
        /// falling back. The public overrides check for a null template before reaching this path.
        /// </summary>
        private async Task<PDFTemplate> ResolveTemplateAsync(PDFTemplate pdfTemplate, Order order, Shipment shipment, Language language)
        {
            if (pdfTemplate != null)
            {
                return pdfTemplate;
            }

            var templateType = shipment != null
                ? TemplateType.PackagingSlip
                : TemplateType.Invoice;

            pdfTemplate = await GetPdfTemplateAsync(order.StoreId, language.Id, templateType);

            return pdfTemplate ?? throw new ArgumentNullException(nameof(pdfTemplate));
        }

        /// <summary>
        /// Runs in a fixed order: collect shared tokens, add the logo, normalize the template,
        /// inject font and layout CSS, detect and render product and note rows, run a final token
        /// pass over the whole document, drop empty images, add the watermark and make URLs
        /// absolute. Any exception is logged in detail and rethrown.
        /// </summary>
        private async Task<string> BuildInvoiceHtmlAsync(PDFTemplate pdfTemplate, Order order, Shipment shipment, Language language, Store store, Vendor vendor)
        {
            // Uses the currency whose code was stored on the order; if that currency no longer
            // exists, the current working currency is used for token formatting.
            var nopCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) ?? await _workContext.GetWorkingCurrencyAsync();

            try
            {
                var emailAccount = await GetCurrentEmailAccountAsync();

                var messageTokens = new List<Token>();
                // Vendor id 0 is passed when no vendor is given, so order tokens are not
                // restricted to one vendor.
                await _messageTokenProvider.AddOrderTokensAsync(
                        messageTokens,
                        order,
                        language.Id,
                        vendor?.Id ?? 0);

                // Shipment tokens are only added for a packaging slip, where a shipment is
                // present; invoices carry order tokens only.
                if (shipment != null)
                {
                    await _messageTokenProvider.AddShipmentTokensAsync(
                        messageTokens,
                        shipment,
                        language.Id);

                    await _messageTokenProvider.AddAdditionalShipmentTokensAsync(
                        messageTokens,
                        shipment,
                        language.Id,
                        pdfTemplate.DateFormat);
                }

                await _messageTokenProvider.AddCustomerTokensAsync(messageTokens, order.CustomerId);
                await _messageTokenProvider.AddStoreTokensAsync(messageTokens, store, emailAccount, language.Id);
                await _messageTokenProvider.AddAdditionalOrderTokensAsync(
                    messageTokens,
                    order,
                    language.Id,
                    nopCurrency,
                    pdfTemplate.DateFormat,
                    vendor?.Id ?? 0);

                // The phone format is applied to the tokens collected up to this point. The logo
                // token and the per-row tokens added later are not passed through it.
                MessageTokenProviderExtensions.ApplyPhoneFormat(messageTokens, pdfTemplate.PhoneNumberFormat);

                // Sorted by creation time with Id as tie-breaker, so notes created in the same
                // instant still appear in a stable order in both note rows and summary tokens.
                var orderNotes = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id, true))
                    .OrderBy(n => n.CreatedOnUtc)
                    .ThenBy(n => n.Id)
                    .ToList();

                MessageTokenProviderExtensions.AddOrderNotesSummaryTokens(
                    messageTokens,
                    orderNotes
                    );

                // Time zone and culture are only used later when each note row's tokens are
                // formatted.
                var (timeZone, culture) = await MessageTokenProviderExtensions
                    .GetCustomerTimeZoneAndCultureAsync(order, language.Id);

                var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                // Numbers all order items from 1 by ascending Id, ignoring any vendor filter.
                // Example: item Ids 17, 9 and 23 map to 9→1, 17→2, 23→3. A vendor invoice listing
                // only item 17 therefore shows position 2.
                var positionByOrderItemId = orderItems
                    .OrderBy(oi => oi.Id)
                    .Select((oi, index) => new
                    {
                        Id = oi.Id,
                        Position = index + 1
                    })
                    .ToDictionary(x => x.Id, x => x.Position);

                string logoPath = string.Empty;

                // The plugin's per-store logo setting wins. A value of 0 means unset and falls
                // back to the core PDF settings logo for the same store.
                var iLogoPictureId = (await _settingService.LoadSettingAsync<PDFInvoiceSettings>(order.StoreId)).LogoPictureId;

                if (iLogoPictureId == 0)
                {
                    iLogoPictureId = (await _settingService.LoadSettingAsync<PdfSettings>(order.StoreId)).LogoPictureId;
                }

                // A missing picture or an id of 0 leaves logoPath empty.
                if (iLogoPictureId > 0)
                {
                    var logoPicture = await _pictureService.GetPictureByIdAsync(iLogoPictureId);
                    if (logoPicture != null)
                    {
                        (logoPath, _) = await _pictureService.GetPictureUrlAsync(logoPicture, showDefaultPicture: true);
                    }
                }

                // Added in every case, so a logo placeholder in the template always resolves, to
                // an empty string when there is no logo.
                messageTokens.Add(new Token("PDFInvoice.Logo", logoPath));

                // Logs keys in alphabetical order and skips keys that start with "Document" and
                // end with "Date". Values longer than 100 characters are cut to their first 100
                // plus "...", so a 250-character value appears as 103 characters. Null values show
                // as "<null>".
                if (_debugEnabled)
                {
                    var tokenSnapshot = new StringBuilder();
                    tokenSnapshot.AppendLine($"LiquidTokenCount: {messageTokens.Count}");

                    foreach (var token in messageTokens.OrderBy(t => t.Key))
                    {
                        if (token.Key.StartsWith("Document", StringComparison.OrdinalIgnoreCase)
                            && token.Key.EndsWith("Date", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var value = token.Value?.ToString() ?? "<null>";
                        var compactValue = value.Length > 100
                            ? value[..100] + "..."
                            : value;
                        tokenSnapshot.AppendLine($"{token.Key} = {compactValue}");
                    }

                    await LogDebugAsync(tokenSnapshot.ToString());
                }

                // The structure check only feeds the debug log; an invalid result does not stop
                // rendering.
                if (_debugEnabled)
                {
                    var templateSnapshot = new StringBuilder();
                    templateSnapshot.AppendLine("TemplateEngine: LiquidNop... FoxNet Software Invoice");
                    templateSnapshot.AppendLine($"TemplateHtml: {(!string.IsNullOrWhiteSpace(pdfTemplate.HtmlTemplate) ? $"{pdfTemplate.HtmlTemplate.Length} chars" : "empty")}");

                    var templateValidation = TemplateHtmlParser.ValidateTemplateStructure(pdfTemplate.HtmlTemplate);

                    templateSnapshot.AppendLine($"TemplateParts: T={templateValidation.IsValid}; B={templateValidation.Message}");

                    await LogDebugAsync(templateSnapshot.ToString());
                }


                // A null template is treated as empty. The two placeholders are turned into style
                // tags before EnsureCompleteDocument runs, so the completed document already
                // contains them.
                var renderedHtml = (pdfTemplate.HtmlTemplate ?? string.Empty)
                    .Replace("[[DOCROOT]]", "<style>")
                    .Replace("[[IMGLINK]]", "</style>");
                renderedHtml = TemplateHtmlParser.EnsureCompleteDocument(renderedHtml);

                // Each active font of the order's store is embedded as a Base64 data URL inside an
                // @font-face rule. The block goes directly before </head>, and it is skipped when
                // no </head> is found (index -1) or the tag sits at position 0.
                var customFonts = await _customFontService.GetAllActiveFontsAsync(order.StoreId);
                if (customFonts != null && customFonts.Any())
                {
                    var fontFaceCss = new StringBuilder();
                    fontFaceCss.AppendLine("<style>");

                    foreach (var font in customFonts)
                    {
                        var (mime, format) = GetFontMimeType(font.FileName);
                        var fontFamily = GetFontFamilyName(font);

                        // FontWeight and FontStyle are written exactly as stored. Only the family
                        // name is cleaned before it goes into the rule.
                        fontFaceCss.AppendLine(
                            $"@font-face {{" +
                            $" font-family: '{fontFamily}';" +
                            $" src: url(data:{mime};base64,{font.Base64Content}) format('{format}') !important;" +
                            $" font-weight: {font.FontWeight};" +
                            $" font-style: {font.FontStyle};" +
                            $"}}");
                    }

                    fontFaceCss.AppendLine("</style>");

                    var headEndIndex = renderedHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

                    if (headEndIndex > 0)
                    {
                        renderedHtml = renderedHtml.Insert(headEndIndex, fontFaceCss.ToString());
                    }
                }

                // Layout CSS that forces zero page margins, white background, black text and
                // centered tables up to 800px wide. It is applied to every document, whether or
                // not fonts were added.
                var commonFixCss = new StringBuilder();
                commonFixCss.AppendLine("<style>");
                commonFixCss.AppendLine("  html, body {");
                commonFixCss.AppendLine("    margin: 0 !important;");
                commonFixCss.AppendLine("    padding: 0 !important;");
                commonFixCss.AppendLine("    background: #ffffff !important;");
                commonFixCss.AppendLine("    color: #000000 !important;");
                commonFixCss.AppendLine("    font-family: Arial, Helvetica, sans-serif;");
                commonFixCss.AppendLine("  }");
                commonFixCss.AppendLine("  table {");
                commonFixCss.AppendLine("    width: 100%;");
                commonFixCss.AppendLine("    max-width: 800px;");
                commonFixCss.AppendLine("    margin: 0 auto;");
                commonFixCss.AppendLine("    border-collapse: collapse;");
                commonFixCss.AppendLine("  }");
                commonFixCss.AppendLine("</style>");

                // Searched again because the font block may have moved </head>. The layout block
                // therefore lands after the font rules and directly before </head>, with the same
                // skip rule for a missing tag or index 0.
                var htmlHeadEnd = renderedHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

                if (htmlHeadEnd > 0)
                {
                    renderedHtml = renderedHtml.Insert(htmlHeadEnd, commonFixCss.ToString());
                }

                // Row templates are detected after all CSS injection, in the final HTML. The
                // detected product row is also passed to the note-row detection.
                string productRowTemplate = TemplateHtmlParser.AutoDetectProductRowTemplate(renderedHtml);

                var commentTemplate = TemplateHtmlParser.AutoDetectOrderNoteRowTemplate(
                    renderedHtml,
                    productRowTemplate);

                // productRowTokens keeps the item tokens of the first rendered row. They are later
                // added to the shared list, so item placeholders outside the repeated row are
                // filled with the first item's values in the final pass.
                var productRowTokensCaptured = false;
                var productRowTokens = new List<Token>();
                var individualProductRows = new StringBuilder();
                var renderedProductRowsCount = 0;

                if (!string.IsNullOrWhiteSpace(productRowTemplate))
                {
                    if (shipment != null)
                    {
                        // Packaging slips list only the shipped items, ordered by their invoice
                        // position. An item missing from the position map sorts as 0, and a
                        // shipment item whose order item no longer exists is skipped.
                        var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);

                        foreach (var si in shipmentItems.OrderBy(si => positionByOrderItemId.GetValueOrDefault(si.OrderItemId)))
                        {
                            var oi = await _orderService.GetOrderItemByIdAsync(si.OrderItemId);
                            if (oi == null)
                                continue;

                            // Each row gets its own copy that starts with exactly the shared
                            // tokens. Skip(messageTokens.Count) then isolates the tokens this row
                            // added, which only works while messageTokens is left unchanged during
                            // the loop.
                            var productRowOiTokens = new List<Token>(messageTokens);

                            await _messageTokenProvider.AddShipmentItemTokensAsync(productRowOiTokens, si, language.Id);
                            await _messageTokenProvider.AddOrderItemTokensAsync(
                                productRowOiTokens,
                                oi,
                                language.Id,
                                nopCurrency,
                                pdfTemplate.DateFormat,
                                _productService,
                                _priceFormatter,
                                _localizationService,
                                _pictureService,
                                positionByOrderItemId.GetValueOrDefault(oi.Id),
                                order.CurrencyRate);

                            // Each row is rendered from the detected row template with its own
                            // token list, before the rows are put back into the document.
                            var renderedProductRow = _tokenizer.Replace(productRowTemplate, productRowOiTokens, true);

                            individualProductRows.AppendLine(renderedProductRow);
                            renderedProductRowsCount++;

                            if (!productRowTokensCaptured)
                            {
                                productRowTokensCaptured = true;
                                productRowTokens.AddRange(
                                    productRowOiTokens.Skip(messageTokens.Count));
                            }
                        }
                    }
                    else
                    {
                        // Invoices list the vendor's items only, or every item when vendor id is
                        // 0, in ascending Id order so the rows match the position numbers.
                        var orderItemsForProductRows = await _orderService.GetOrderItemsAsync(order.Id, vendorId: vendor?.Id ?? 0);

                        foreach (var oi in orderItemsForProductRows.OrderBy(oi => oi.Id))
                        {
                            var productRowOiTokens = new List<Token>(messageTokens);

                            await _messageTokenProvider.AddOrderItemTokensAsync(
                                productRowOiTokens,
                                oi,
                                language.Id,
                                nopCurrency,
                                pdfTemplate.DateFormat,
                                _productService,
                                _priceFormatter,
                                _localizationService,
                                _pictureService,
                                positionByOrderItemId.GetValueOrDefault(oi.Id),
                                order.CurrencyRate);

                            var renderedProductRow = _tokenizer.Replace(productRowTemplate, productRowOiTokens, true);

                            individualProductRows.AppendLine(renderedProductRow);
                            renderedProductRowsCount++;

                            if (!productRowTokensCaptured)
                            {
                                productRowTokensCaptured = true;
                                productRowTokens.AddRange(
                                    productRowOiTokens.Skip(messageTokens.Count));
                            }
                        }

                    }
                }

                // Kept only so the debug line can report whether ReplaceProductRows returned a
                // different string instance.
                var templateBeforeProductRows = renderedHtml;

                // Called even when no row template was detected, in which case it receives an
                // empty row string and an empty template.
                renderedHtml = TemplateHtmlParser.ReplaceProductRows(
                    renderedHtml,
                    individualProductRows.ToString(),
                    productRowTemplate);

                if (_debugEnabled)
                {
                    var productRowTemplateInfo = string.IsNullOrWhiteSpace(productRowTemplate) ? "<empty>" : $"{productRowTemplate.Length} chars";

                    await LogDebugAsync($"RowMode: simple (TR); selectorTemplate={productRowTemplateInfo}; renderedRows={renderedProductRowsCount}; changed={!ReferenceEquals(templateBeforeProductRows, renderedHtml)}");
                }

                // Order notes use the same copy-and-skip scheme as product rows, with the note
                // template in place of the product row template.
                var noteRowTokens = new List<Token>();

                if (!string.IsNullOrWhiteSpace(commentTemplate))
                {
                    var individualNoteRows = new StringBuilder();

                    foreach (var orderNote in orderNotes)
                    {
                        var orderNoteMessageTokens = new List<Token>(messageTokens);

                        _messageTokenProvider.AddOrderNoteTokens(
                            orderNoteMessageTokens,
                            orderNote,
                            _orderService,
                            _dateTimeHelper,
                            timeZone,
                            culture,
                            pdfTemplate.DateFormat);

                        individualNoteRows.AppendLine(_tokenizer.Replace(commentTemplate, orderNoteMessageTokens, true));

                        // Only the first note that adds tokens fills noteRowTokens. If a note adds
                        // none, the count stays 0 and the next note is tried.
                        if (noteRowTokens.Count == 0)
                        {
                            noteRowTokens.AddRange(
                                orderNoteMessageTokens.Skip(messageTokens.Count));
                        }
                    }

                    var templateBeforeNoteRows = renderedHtml;

                    // The same row-replacement helper is reused for notes, with the note template
                    // as the row to replace.
                    renderedHtml = TemplateHtmlParser.ReplaceProductRows(
                        renderedHtml,
                        individualNoteRows.ToString(),
                        commentTemplate);

                    if (_debugEnabled)
                    {
                        await LogDebugAsync($"NoteMode: simple (TR); noteTemplateLength={commentTemplate?.Length ?? 0}; noteRows={orderNotes.Count}; changed={!ReferenceEquals(templateBeforeNoteRows, renderedHtml)}");
                    }
                }

                // When there are no notes, or no note template was found, these two empty tokens
                // let note placeholders outside a row resolve to empty text in the final pass.
                if (noteRowTokens.Count == 0)
                {
                    noteRowTokens.Add(new Token("OrderNote.Comment", string.Empty));
                    noteRowTokens.Add(new Token("OrderNote.CreatedOn", string.Empty, true));
                }

                // Appended after the shared tokens, so the first row's and first note's values are
                // available to the whole-document replacement below.
                messageTokens.AddRange(productRowTokens);
                messageTokens.AddRange(noteRowTokens);

                // One token pass over the entire document fills every placeholder outside the
                // already rendered rows.
                var sanitizedHtml = _tokenizer.Replace(renderedHtml, messageTokens, true);

                sanitizedHtml = TemplateHtmlParser.RemoveEmptyImages(sanitizedHtml);

                // Any status other than Registered adds the notice before the last closing div.
                // When there is no </div>, or it sits at index 0, the notice is appended at the
                // end. This also covers direct calls to the HTML method that skip the license
                // check in the overrides.
                if (await _testDataPlugin.GetLicenseStatusAsync() != LicenseStatus.Registered)
                {
                    var invoiceLicenseWatermark = "<div style=\"text-align:center;font-size:10px;color:#888888;\">Unregistered version</div>";
                    var invoiceLicenseInsertIndex = sanitizedHtml.LastIndexOf("</div>", StringComparison.OrdinalIgnoreCase);

                    if (invoiceLicenseInsertIndex > 0)
                    {
                        sanitizedHtml = sanitizedHtml.Insert(invoiceLicenseInsertIndex, invoiceLicenseWatermark);
                    }
                    else
                    {
                        sanitizedHtml += invoiceLicenseWatermark;
                    }
                }

                // The trailing slash is trimmed from the store Url, and relative URLs are only
                // rewritten when the store has a non-blank Url.
                var invoiceNormalizedBaseUrl = store.Url?.TrimEnd('/');

                if (!string.IsNullOrWhiteSpace(invoiceNormalizedBaseUrl))
                {
                    sanitizedHtml = TemplateHtmlParser.ConvertRelativeUrlsToAbsolute(
                        sanitizedHtml,
                        invoiceNormalizedBaseUrl);
                }

                // Logs the complete final HTML, which can be large, and only when debugging is
                // enabled.
                if (_debugEnabled)
                {
                    var finalSnapshot = new StringBuilder();
                    finalSnapshot.AppendLine($"OrderId: {order.Id}");
                    finalSnapshot.AppendLine("FinalSanitizedHtml:");
                    finalSnapshot.AppendLine(sanitizedHtml);

                    await LogDebugAsync(finalSnapshot.ToString());
                }

                return sanitizedHtml;
            }
            catch (Exception ex)
            {
                // Logs the order identifiers with the exception, writes a detailed dump to the
                // debug log, then rethrows with the original stack.
                await _logger.ErrorAsync(
                    $"Something went wrong while building the HTML for your order. Order ID: {order.Id} Order number: {order.CustomOrderNumber}",
                    ex);

                var debugInfo = new StringBuilder();
                debugInfo.AppendLine("=== PDF INVOICE HTML ERROR INFO ===");
                debugInfo.AppendLine($"Order ID: {order.Id}");
                debugInfo.AppendLine($"Order Number: {order.CustomOrderNumber}");
                debugInfo.AppendLine($"Store ID: {order.StoreId}");
                debugInfo.AppendLine($"Language ID: {language?.Id}");
                debugInfo.AppendLine($"Exception Type: {ex.GetType().Name}");
                debugInfo.AppendLine($"Exception Message: {ex.Message}");
                debugInfo.AppendLine($"Stack Trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    debugInfo.AppendLine($"Inner Exception: {ex.InnerException.Message}");
                    debugInfo.AppendLine($"Inner Stack Trace: {ex.InnerException.StackTrace}");
                }

                await LogDebugAsync(debugInfo.ToString());
                throw;
            }
        }

        /// <summary>
        /// Ignores a null or empty path and swallows any delete failure. Its debug message is
        /// started without being awaited because this method is synchronous. It is called from the
        /// finally block of the PDF method.
        /// </summary>
        private void SafeDeleteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                if (_debugEnabled)
                {
                    _ = LogDebugAsync($"Header/footer temp file was not deleted: {filePath}; reason: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Print an order to PDF
        /// </summary>
        /// <param name="stream">A stream for saving document</param>
        /// <param name="order">An order</param>
        /// <param name="language">A Language, pass null to use the order's customer language</param>
        /// <param name="store">A Store, pass null to use store of this order</param>
        /// <param name="vendor">Vendor details</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// </returns>
        public override async Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null, Vendor vendor = null)
        {
            // Checks run in order: arguments, plugin enabled, license not expired, template found.
            // Each failed business check hands the whole job to the base service with the original
            // arguments.
            ArgumentNullException.ThrowIfNull(order);

            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            if (!_pdfInvoiceSettings.Enabled)
            {
                await base.PrintOrderToPdfAsync(stream, order, language, store, vendor);
                return;
            }

            if (await TestLicenseAsync())
            {
                await base.PrintOrderToPdfAsync(stream, order, language, store, vendor);
                return;
            }

            // The language is resolved first because the template lookup is keyed by language id.
            language = await ResolveLanguageAsync(order, language);


            // Use template
            var pdfTemplate = await GetPdfTemplateAsync(order.StoreId, language.Id, TemplateType.Invoice);
            // Without a matching invoice template the plugin writes an information log entry and
            // uses the base rendering rather than failing.
            if (pdfTemplate == null)
            {
                await _logger.InformationAsync($"Store ID {order.StoreId}, Language ID {language.Id}, Order ID {order.Id}, use the plugin main settings for invoice template");
                await base.PrintOrderToPdfAsync(stream, order, language, store, vendor);
                return;
            }

            // The store is passed as given, possibly null; PrintOrdersToPdfUsingPDFTemplateAsync
            // resolves it.
            await PrintOrdersToPdfUsingPDFTemplateAsync(
                stream,
                pdfTemplate,
                order,
                shipment: null,
                language,
                store,
                vendor);
        }

        /// <summary>
        /// Follows the same fallback order as PrintOrderToPdfAsync, but loads the order from the
        /// shipment and never applies a vendor filter.
        /// </summary>
        public override async Task PrintPackagingSlipToPdfAsync(Stream stream, Shipment shipment, Language language = null)
        {
            ArgumentNullException.ThrowIfNull(shipment);

            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            if (!_pdfInvoiceSettings.Enabled)
            {
                await base.PrintPackagingSlipToPdfAsync(stream, shipment, language);
                return;
            }

            if (await TestLicenseAsync())
            {
                await base.PrintPackagingSlipToPdfAsync(stream, shipment, language);
                return;
            }

            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
            // A shipment whose order no longer exists throws ArgumentNullException instead of
            // falling back.
            ArgumentNullException.ThrowIfNull(order);

            language = await ResolveLanguageAsync(order, language);

            var pdfTemplate = await GetPdfTemplateAsync(order.StoreId, language.Id, TemplateType.PackagingSlip);
            if (pdfTemplate == null)
            {
                await _logger.InformationAsync($"Store ID {order.StoreId}, Language ID {language.Id}, Shipment ID {shipment.Id}, use the plugin main settings for packagingSlip template");
                await base.PrintPackagingSlipToPdfAsync(stream, shipment, language);
                return;
            }

            // The store is loaded by the order's StoreId. A null result is resolved again to the
            // current store inside the PDF method.
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);
            await PrintOrdersToPdfUsingPDFTemplateAsync(stream, pdfTemplate, order, shipment, language, store, vendor: null);
        }

        /// <summary>
        /// Print an invoice or packaging Slip to HTML using a PDF template.
        /// </summary>
        public async Task<string> PrintOrdersToHTMLUsingPDFTemplateAsync(PDFTemplate pdfTemplate, Order order, Shipment shipment, Language language = null, Store store = null, Vendor vendor = null)
        {
            // Resolves the store before the language, and the language before the template,
            // because template lookup needs the language id. It can be called directly to get HTML
            // without any PDF conversion.
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (_debugEnabled)
            {
                await LogDebugAsync($"Method: PrintOrdersToHTMLUsingPDFTemplateAsync; OrderId: {order.Id}; CustomOrderNumber: {order.CustomOrderNumber}");
            }

            store = await ResolveStoreAsync(order, store);

            language = await ResolveLanguageAsync(order, language);

            pdfTemplate = await ResolveTemplateAsync(pdfTemplate, order, shipment, language);

            return await BuildInvoiceHtmlAsync(pdfTemplate, order, shipment, language, store, vendor);
        }

        /// <summary>
        /// Print an invoice or packaging slip to PDF using a PDF template and the DinkToPdf library.
        /// </summary>
        public async Task PrintOrdersToPdfUsingPDFTemplateAsync(Stream stream, PDFTemplate pdfTemplate, Order order, Shipment shipment, Language language = null, Store store = null, Vendor vendor = null)
        {
            // The stream is only written to after a successful conversion. A failure leaves it
            // untouched, the error is logged and rethrown, and the temporary header and footer
            // files are deleted in every case.
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (_debugEnabled)
            {
                await LogDebugAsync($"Method: PrintOrdersToPdfUsingPDFTemplateAsync; OrderId: {order.Id}; CustomOrderNumber: {order.CustomOrderNumber}");
            }

            store = await ResolveStoreAsync(order, store);

            language = await ResolveLanguageAsync(order, language);

            pdfTemplate = await ResolveTemplateAsync(pdfTemplate, order, shipment, language);

            // Uses the resolved store's settings, or the order's store id when no store could be
            // resolved.
            var pdfSettings = await _settingService
                        .LoadSettingAsync<PdfSettings>(store?.Id ?? order.StoreId);

            // A4 is the default; Letter is used only when the core PDF setting enables it.
            var pageSize = PaperKind.A4;
            if (pdfSettings.LetterPageSizeEnabled)
            {
                pageSize = PaperKind.Letter;
            }

            var document = new DinkToPdf.HtmlToPdfDocument();
            // Declared outside the try block so the finally block can delete whichever temporary
            // files were actually created.
            string headerPath = null;
            string footerPath = null;

            try
            {
                // Store, language and template were already resolved above, so the repeated
                // resolution inside returns the already-resolved template unchanged.
                var html = await PrintOrdersToHTMLUsingPDFTemplateAsync(
                    pdfTemplate,
                    order,
                    shipment,
                    language,
                    store,
                    vendor);

                var storeHosts = await GetConfiguredStoreHostsAsync();

                // Local images are inlined into the HTML using the store host set, the file
                // provider and the local images path from MediaSettings.
                html = await PdfImageInliner.InlineLocalImagesAsync(
                    html,
                    storeHosts,
                    _fileProvider,
                    _fileProvider.GetLocalImagesPath(EngineContext.Current.Resolve<MediaSettings>()));

                if (_debugEnabled)
                {
                    var htmlSnapshot = new StringBuilder();
                    htmlSnapshot.AppendLine($"HTML ready for PDF conversion. OrderId: {order.Id}");
                    htmlSnapshot.AppendLine($"HtmlLength after inlining: {html.Length} chars");

                    await LogDebugAsync(htmlSnapshot.ToString());
                }

                // Splits the inlined HTML into body, header and footer parts with their heights in
                // millimetres.
                var hf = HeaderFooterExtractor.Extract(html);

                // The header and footer reach the converter as file URLs, so each is written to a
                // uniquely named UTF-8 temp file; concurrent conversions therefore never share a
                // file.
                if (hf.HasHeader)
                {
                    var tempPath = System.IO.Path.GetTempPath();
                    headerPath = System.IO.Path.Combine(tempPath, $"pdf_header_{Guid.NewGuid():N}.html");
                    await File.WriteAllTextAsync(headerPath, hf.HeaderHtml, Encoding.UTF8);
                }

                if (hf.HasFooter)
                {
                    var tempPath = System.IO.Path.GetTempPath();
                    footerPath = System.IO.Path.Combine(tempPath, $"pdf_footer_{Guid.NewGuid():N}.html");
                    await File.WriteAllTextAsync(footerPath, hf.FooterHtml, Encoding.UTF8);
                }

                if (_debugEnabled && (hf.HasHeader || hf.HasFooter))
                {
                    await LogDebugAsync($"HeaderFooter => header={hf.HasHeader}, height={hf.HeaderHeightMm}mm; footer={hf.HasFooter}, height={hf.FooterHeightMm}mm");
                }

                // Reserves the extracted height plus 5 mm, with a floor of 10 mm. Example: a 22 mm
                // header gives a 27 mm top margin, while a 3 mm header gives max(10, 8) = 10 mm.
                var topMargin = hf.HasHeader ? Math.Max(10, hf.HeaderHeightMm + 5) : 10;
                var bottomMargin = hf.HasFooter ? Math.Max(10, hf.FooterHeightMm + 5) : 10;

                // Out is null so DinkToPdf returns the PDF as a byte array instead of writing a
                // file. The document title is "PackingSlip-" or "Invoice-" followed by the custom
                // order number.
                var globalSettings = new GlobalSettings
                {
                    ColorMode = ColorMode.Color,
                    Orientation = Orientation.Portrait,
                    PaperSize = pageSize,
                    Margins = new MarginSettings { Top = topMargin, Bottom = bottomMargin, Left = 10, Right = 10 },
                    DocumentTitle = (shipment != null ? "PackingSlip" : "Invoice") + "-" + order.CustomOrderNumber,
                    Out = null
                };

                // Only the body part goes in as inline HTML, with JavaScript enabled, images
                // loaded and the print media type applied.
                var objectSettings = new ObjectSettings
                {
                    HtmlContent = hf.Body,
                    WebSettings = new WebSettings
                    {
                        DefaultEncoding = "utf-8",
                        EnableJavascript = true,
                        LoadImages = true,
                        PrintMediaType = true,
                    },
                    LoadSettings = new LoadSettings
                    {
                        BlockLocalFileAccess = true
                    }
                };

                // A header is attached only when one was extracted and its temp file was written;
                // the footer block below applies the same rule.
                if (hf.HasHeader && headerPath != null)
                {
                    objectSettings.HeaderSettings = new HeaderSettings
                    {
                        HtmUrl = new Uri(headerPath).AbsoluteUri,
                        Spacing = 0
                    };
                }

                if (hf.HasFooter && footerPath != null)
                {
                    objectSettings.FooterSettings = new FooterSettings
                    {
                        HtmUrl = new Uri(footerPath).AbsoluteUri,
                        Spacing = 0
                    };
                }

                document.GlobalSettings = globalSettings;
                document.Objects.Add(objectSettings);

                if (_debugEnabled)
                {
                    await LogDebugAsync("Test license triggered in dnkpdf.");
                }

                // Conversion runs on a thread-pool thread through Task.Run, so the handlers may
                // fire off the calling thread and need a thread-safe queue.
                var converterMessages = new ConcurrentQueue<string>();

                var warningHandler = new EventHandler<WarningArgs>((_, args) =>
                {
                    // Ignores events raised for other documents converted on the same shared
                    // converter at the same time.
                    if (ReferenceEquals(args.Document, document))
                    {
                        converterMessages.Enqueue("Warning: " + args.Message);
                    }
                });

                var errorHandler = new EventHandler<ErrorArgs>((_, args) =>
                {
                    if (ReferenceEquals(args.Document, document))
                    {
                        converterMessages.Enqueue("Error: " + args.Message);
                    }
                });

                _converter.Warning += warningHandler;
                _converter.Error += errorHandler;

                byte[] pdfBytes;

                // Handlers are removed in finally so they do not pile up on the shared converter,
                // even when Convert throws.
                try
                {
                    pdfBytes = await Task.Run(() => _converter.Convert(document));
                }
                finally
                {
                    _converter.Warning -= warningHandler;
                    _converter.Error -= errorHandler;
                }

                // A null or zero-length result is treated as failure. The collected converter
                // messages are logged, and the thrown exception is logged again by the outer catch
                // before it propagates.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    await _logger.ErrorAsync(
                        $"Converter returned empty result for order {order.Id}. Messages: {string.Join(" | ", converterMessages)}");
                    throw new InvalidOperationException($"Converter returned empty result for order {order.Id}.");
                }

                if (_debugEnabled)
                {
                    if (!converterMessages.IsEmpty)
                    {
                        await LogDebugAsync($"Warning/Error messages => {Environment.NewLine + string.Join(Environment.NewLine, converterMessages)}");
                    }

                    await LogDebugAsync($"ConverterByteResultCount: {pdfBytes.Length}");
                }

                // Writes at the stream's current position; the stream is neither rewound nor
                // flushed here.
                await stream.WriteAsync(pdfBytes, 0, pdfBytes.Length);
            }
            catch (Exception ex)
            {
                // Logs and rethrows every failure, including the empty-result exception thrown
                // above, so callers still see the original exception.
                await _logger.ErrorAsync(
                    $"Something went wrong while printing and fetching your order. Order ID: {order.Id} Order number: {order.CustomOrderNumber}",
                    ex);

                var debugInfo = new StringBuilder();
                debugInfo.AppendLine("=== PDF INVOICE DETAILED ERROR INFO ===");
                debugInfo.AppendLine($"Order ID: {order.Id}");
                debugInfo.AppendLine($"Order Number: {order.CustomOrderNumber}");
                debugInfo.AppendLine($"Store ID: {order.StoreId}");
                debugInfo.AppendLine($"Language ID: {language?.Id}");
                debugInfo.AppendLine($"Exception Type: {ex.GetType().Name}");
                debugInfo.AppendLine($"Exception Message: {ex.Message}");
                debugInfo.AppendLine($"Stack Trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    debugInfo.AppendLine($"Inner Exception: {ex.InnerException.Message}");
                    debugInfo.AppendLine($"Inner Stack Trace: {ex.InnerException.StackTrace}");
                }

                await LogDebugAsync(debugInfo.ToString());
                throw;
            }
            finally
            {
                // Runs on both success and failure, and skips any path that was never set.
                SafeDeleteFile(headerPath);
                SafeDeleteFile(footerPath);
            }
        }
    }
}
