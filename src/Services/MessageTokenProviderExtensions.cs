using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PDFInvoice.Helpers;
using Ganss.Xss;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public static partial class MessageTokenProviderExtensions
{
    private const string PURCHASE_ORDER_NUMBER_TOKEN_KEY = "Plugins.Payment.PurchaseOrder.PurchaseOrderNumber";

    //public api
    /// <summary>
    /// Replaces the Polish phone-field tokens with the admin-configured format (or leaves them untouched for an empty mask)
    /// </summary>
    /// <param name="tokens">Tokens list to mutate</param>
    /// <param name="phoneFormat">Admin «#»-mask format; an empty string leaves the tokens untouched</param>
    public static void ApplyPhoneFormat(IList<Token> tokens, string phoneFormat)
    {
        if (tokens == null || string.IsNullOrWhiteSpace(phoneFormat))
            return;

        for (var i = 0; i < tokens.Count; i++)
        {
            if (!PolishPhoneTokenKeys.Contains(tokens[i].Key))
                continue;

            var raw = tokens[i].Value?.ToString();
            var formatted = FormatPolishPhone(raw, phoneFormat);
            if (!string.Equals(raw, formatted, StringComparison.Ordinal))
                tokens[i] = new Token(tokens[i].Key, formatted);
        }
    }

    /// <summary>
    /// Formats a date with the given pattern; an empty or invalid pattern falls back to the default format
    /// </summary>
    /// <param name="value">Date to format</param>
    /// <param name="dateFormat">Date and time pattern</param>
    /// <param name="culture">Culture to format with; null for the current culture</param>
    /// <param name="defaultFormat">Fallback format</param>
    /// <returns>Formatted date, or an empty string when there is no date</returns>
    internal static string FormatDateTime(DateTime? value, string dateFormat, CultureInfo culture, string defaultFormat)
    {
        if (!value.HasValue)
            return string.Empty;

        var date = value.Value;
        if (!string.IsNullOrWhiteSpace(dateFormat))
        {
            try
            {
                return culture != null ? date.ToString(dateFormat, culture) : date.ToString(dateFormat);
            }
            catch (FormatException)
            {
                //invalid pattern: use the default format
            }
        }

        return culture != null ? date.ToString(defaultFormat, culture) : date.ToString(defaultFormat);
    }

    //read the purchase order number from the custom values stored with the order
    internal static async Task<string> GetPurchaseOrderNumberAsync(Order order, ILocalizationService localizationService)
    {
        if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return string.Empty;

        var customValues = new global::Nop.Services.Orders.CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        if (customValues.Count == 0)
            return string.Empty;

        var knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            PURCHASE_ORDER_NUMBER_TOKEN_KEY,
            PURCHASE_ORDER_NUMBER_LOCALE_KEY
        };

        //the value may be stored under the localized name; add the resource of every language
        var languages = await EngineContext.Current.Resolve<ILanguageService>().GetAllLanguagesAsync(true);
        foreach (var language in languages)
        {
            var localized = await localizationService.GetResourceAsync(PURCHASE_ORDER_NUMBER_LOCALE_KEY, language.Id, false, string.Empty, true);
            if (!string.IsNullOrWhiteSpace(localized))
                knownNames.Add(localized.Trim());
        }

        var entry = customValues.FirstOrDefault(cv => !string.IsNullOrWhiteSpace(cv.Name) && knownNames.Contains(cv.Name.Trim()))
            //otherwise match by a part of the name
            ?? customValues.FirstOrDefault(cv => !string.IsNullOrWhiteSpace(cv.Name)
                && (cv.Name.Contains(PURCHASE_ORDER_NUMBER_NAME_MARKER, StringComparison.OrdinalIgnoreCase)
                    || cv.Name.Contains(PURCHASE_ORDER_NUMBER_NAME_LOCALE_MARKER, StringComparison.OrdinalIgnoreCase)));

        //fallback: the sole custom value of an order paid by purchase order
        if (entry == null && customValues.Count == 1
            && string.Equals(order.PaymentMethodSystemName, PURCHASE_ORDER_PAYMENT_METHOD_SYSTEM_NAME, StringComparison.OrdinalIgnoreCase))
            entry = customValues[0];

        return entry?.Value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the time zone of the order's customer and the culture of the language
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="languageId">Language identifier</param>
    /// <returns>Customer time zone (UTC when there is no customer) and culture (null when unknown)</returns>
    internal static async Task<(TimeZoneInfo timeZone, CultureInfo culture)> GetCustomerTimeZoneAndCultureAsync(Order order, int languageId)
    {
        var dateTimeHelper = EngineContext.Current.Resolve<IDateTimeHelper>();
        var customerService = EngineContext.Current.Resolve<ICustomerService>();
        var languageService = EngineContext.Current.Resolve<ILanguageService>();

        var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);
        var timeZone = customer != null
            ? await dateTimeHelper.GetCustomerTimeZoneAsync(customer)
            : TimeZoneInfo.Utc;

        var language = await languageService.GetLanguageByIdAsync(languageId);
        var culture = !string.IsNullOrEmpty(language?.LanguageCulture) ? new CultureInfo(language.LanguageCulture) : null;

        return (timeZone, culture);
    }

    //internals
    /// <summary>
    /// Phone field token keys reformatted by <see cref="ApplyPhoneFormat"/>
    /// </summary>
    private static readonly string[] PolishPhoneTokenKeys =
    {
        "Plugins.Payment.CashOnDelivery.CashOnDelivery.PhoneNumber",
        "Plugins.Payment.PayInStore.PayInStore.PhoneNumber",
        "Checkout.CustomAttribute1690475745741.Value",
        "Checkout.CustomAttribute1708313803276.Value",
        "Checkout.CustomAttribute1690475840812.Value"
    };

    /// <summary>
    /// Applies an admin «#»-mask format to a raw phone value: digits keep their source order and the format's other
    /// characters are emitted verbatim; empty or unparseable input yields the raw value
    /// </summary>
    /// <param name="rawValue">Raw token value</param>
    /// <param name="format">Admin format with «#» placeholders</param>
    /// <returns>Formatted value, or the raw value when the input holds no digits or fails validation</returns>
    internal static string FormatPolishPhone(string rawValue, string format)
    {
        if (string.IsNullOrWhiteSpace(rawValue) || string.IsNullOrWhiteSpace(format))
            return rawValue;

        var digits = new StringBuilder();
        foreach (var ch in rawValue)
        {
            if (char.IsAsciiDigit(ch))
                digits.Append(ch);
            else if (ch is not (' ' or '+' or '-' or '.' or '(' or ')' or '/'))
                return rawValue; //unexpected character: keep the source value untouched
        }

        if (digits.Length == 0)
            return rawValue;

        //the first format line whose «#» count matches the number of digits is applied
        foreach (var line in format.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Count(c => c == '#') != digits.Length)
                continue;

            var result = new StringBuilder(line.Length);
            var di = 0;
            foreach (var ch in line)
                result.Append(ch == '#' ? digits[di++] : ch);

            return result.ToString();
        }

        //no applicable line: keep the raw value
        return rawValue;
    }

    /// <summary>
    /// Additional tokens of the order
    /// </summary>
    /// <param name="messageTokenProvider">Message template token provider</param>
    /// <param name="tokens">List of already added tokens</param>
    /// <param name="order">Order</param>
    /// <param name="languageId">Language identifier</param>
    /// <param name="dateFormat">The currently selected customer time zone date and time pattern</param>
    public static async Task AddAdditionalOrderTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, Order order, int languageId, Currency currency, string dateFormat = null, int vendorId = 0)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        var priceFormatter = EngineContext.Current.Resolve<IPriceFormatter>();
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

        if (!string.IsNullOrWhiteSpace(dateFormat))
        {
            var dateTimeHelper = EngineContext.Current.Resolve<IDateTimeHelper>();
            //convert dates to a customer timezone
            var customerService = EngineContext.Current.Resolve<ICustomerService>();
            var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);
            var createdOn = customer != null
                ? dateTimeHelper.ConvertToUserTime(order.CreatedOnUtc, TimeZoneInfo.Utc, await dateTimeHelper.GetCustomerTimeZoneAsync(customer))
                : order.CreatedOnUtc;
            //format dates with the selected customer time zone date and time pattern
            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var language = await languageService.GetLanguageByIdAsync(languageId);
            CultureInfo culture = language != null ? new CultureInfo(language.LanguageCulture) : null;
            var createdOnStr = FormatDateTime(createdOn, dateFormat, culture, "D");

            //replace the standard «Order.CreatedOn» token with the formatted date, also as «Order.DateCreated»
            var createdOnToken = tokens.FirstOrDefault(t => t.Key == "Order.CreatedOn");
            if (createdOnToken != null)
                tokens.Remove(createdOnToken);
            tokens.Add(new Token("Order.CreatedOn", createdOnStr));
            tokens.Add(new Token("Order.DateCreated", createdOnStr));
        }

        var currencyService = EngineContext.Current.Resolve<ICurrencyService>();
        var financialTokensStart = tokens.Count;

        //amounts in the order currency
        decimal OrderAmount(decimal amount) => currencyService.ConvertCurrency(amount, order.CurrencyRate);

        var orderSubtotalInclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderSubtotalInclTax), true, currency, languageId, true);
        var orderSubtotalExclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderSubtotalExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Order.SubtotalInclTax", orderSubtotalInclTaxStr));
        tokens.Add(new Token("Order.SubtotalExclTax", orderSubtotalExclTaxStr));

        tokens.Add(new Token("Order.SubtotalInclTax.HasTax", orderSubtotalInclTaxStr));

        var orderSubTotalDiscountInclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderSubTotalDiscountInclTax), true, currency, languageId, true);
        var orderSubTotalDiscountExclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderSubTotalDiscountExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Order.SubTotalDiscount", orderSubTotalDiscountInclTaxStr));
        tokens.Add(new Token("Order.SubTotalDiscountInclTax", orderSubTotalDiscountInclTaxStr));
        tokens.Add(new Token("Order.SubTotalDiscountExclTax", orderSubTotalDiscountExclTaxStr));

        var orderShippingInclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderShippingInclTax), true, currency, languageId, true);
        var orderShippingExclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderShippingExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Order.Shipping", orderShippingInclTaxStr));
        tokens.Add(new Token("Order.Shipping.Inc", orderShippingInclTaxStr));
        tokens.Add(new Token("Order.Shipping.Exc", orderShippingExclTaxStr));

        var orderTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderTax), true, currency, languageId, true, false);
        tokens.Add(new Token("Order.Tax", orderTaxStr));
        tokens.Add(new Token("Order.TaxRates", order.TaxRates));

        //payment method additional fee
        var paymentMethodAdditionalFeeInclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.PaymentMethodAdditionalFeeInclTax), true, currency, languageId, true);
        tokens.Add(new Token("Order.PaymentMethod.Fee", paymentMethodAdditionalFeeInclTaxStr));
        var paymentMethodAdditionalFeeExclTaxStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.PaymentMethodAdditionalFeeExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Order.PaymentMethod.FeeEx", paymentMethodAdditionalFeeExclTaxStr));

        tokens.Add(new Token("Order.CurrencyRate", order.CurrencyRate));
        tokens.Add(new Token("Order.CurrencyCode", currency.CurrencyCode));
        var orderDiscountInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderDiscount), true, currency, languageId, true, false);
        tokens.Add(new Token("Order.Discount", orderDiscountInCustomerCurrency));
        var orderTotalStr = await priceFormatter.FormatPriceAsync(OrderAmount(order.OrderTotal), true, currency, languageId, true, false);
        tokens.Add(new Token("Order.Total", orderTotalStr));

        //numeric tokens (same values, without currency symbol)
        tokens.Add(new Token("Order.Tax_Number", OrderAmount(order.OrderTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.Shipping_Number", OrderAmount(order.OrderShippingInclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.Shipping_Number.Exc", OrderAmount(order.OrderShippingExclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.PaymentMethod_Number.Fee", OrderAmount(order.PaymentMethodAdditionalFeeInclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.PaymentMethod_Number.FeeEx", OrderAmount(order.PaymentMethodAdditionalFeeExclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.SubTotalDiscountInclTax_Number", OrderAmount(order.OrderSubTotalDiscountInclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.SubTotalDiscountExclTax_Number", OrderAmount(order.OrderSubTotalDiscountExclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.Discount_Number", OrderAmount(order.OrderDiscount).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.Total_Number", OrderAmount(order.OrderTotal).ToString("0.00", CultureInfo.InvariantCulture)));

        //tokens filled only when the amount is greater than zero
        var hasTaxStr = order.OrderTax > decimal.Zero ? orderTaxStr : string.Empty;
        tokens.Add(new Token("Order.Tax.HasTax", hasTaxStr));
        var hasShippingStr = order.OrderShippingInclTax > decimal.Zero ? orderShippingInclTaxStr : string.Empty;
        tokens.Add(new Token("Order.Shipping.HasShipping", hasShippingStr));
        var hasShippingExclTaxStr = order.OrderShippingExclTax > decimal.Zero ? orderShippingExclTaxStr : string.Empty;
        tokens.Add(new Token("Order.Shipping.Exc.HasShipping", hasShippingExclTaxStr));
        var paymentMethodAdditionalFeeInclTaxHasPaymentMethodFee = order.PaymentMethodAdditionalFeeInclTax > decimal.Zero ? paymentMethodAdditionalFeeInclTaxStr : string.Empty;
        tokens.Add(new Token("Order.PaymentMethod.HasFee", paymentMethodAdditionalFeeInclTaxHasPaymentMethodFee));
        var paymentMethodAdditionalFeeExclTaxHasPaymentMethodFee = order.PaymentMethodAdditionalFeeExclTax > decimal.Zero ? paymentMethodAdditionalFeeExclTaxStr : string.Empty;
        tokens.Add(new Token("Order.PaymentMethod.HasFeeEx", paymentMethodAdditionalFeeExclTaxHasPaymentMethodFee));
        //discount (applied to order subtotal)
        var orderSubTotalDiscountInclTaxHasDiscount = order.OrderSubTotalDiscountInclTax > decimal.Zero ? orderSubTotalDiscountInclTaxStr : string.Empty;
        tokens.Add(new Token("Order.SubTotalDiscount.HasDiscount", orderSubTotalDiscountInclTaxHasDiscount));
        var orderSubTotalDiscountExclTaxHasDiscount = order.OrderSubTotalDiscountExclTax > decimal.Zero ? orderSubTotalDiscountExclTaxStr : string.Empty;
        tokens.Add(new Token("Order.SubTotalDiscountExclTax.HasDiscount", orderSubTotalDiscountExclTaxHasDiscount));
        //discount (applied to order total)
        var orderDiscountInCustomerCurrencyHasDiscount = order.OrderDiscount > decimal.Zero ? orderDiscountInCustomerCurrency : string.Empty;
        tokens.Add(new Token("Order.Discount.HasDiscount", orderDiscountInCustomerCurrencyHasDiscount));
        var orderTotalHasAmountStr = order.OrderTotal > decimal.Zero ? orderTotalStr : string.Empty;
        tokens.Add(new Token("Order.Total.HasAmount", orderTotalHasAmountStr));

        var financialTokensEnd = tokens.Count;

        //localized statuses
        var paymentStatus = await localizationService.GetLocalizedEnumAsync(order.PaymentStatus, languageId);
        tokens.Add(new Token("Order.PaymentStatus", paymentStatus));
        var shippingStatus = await localizationService.GetLocalizedEnumAsync(order.ShippingStatus, languageId);
        tokens.Add(new Token("Order.ShippingStatus", shippingStatus));
        var orderStatus = await localizationService.GetLocalizedEnumAsync(order.OrderStatus, languageId);
        tokens.Add(new Token("Order.OrderStatus", orderStatus));

        //checkout attributes description, not shown on vendor copies
        tokens.Add(new Token("Order.Note", vendorId > 0 ? string.Empty : order.CheckoutAttributeDescription ?? string.Empty, true));

        //on a vendor copy the order amounts are emptied, except the currency code
        if (vendorId > 0)
        {
            for (var i = financialTokensStart; i < financialTokensEnd; i++)
            {
                if (tokens[i].Key != "Order.CurrencyCode")
                    tokens[i] = new Token(tokens[i].Key, string.Empty);
            }
        }

        //tracking numbers of the order shipments, in creation order
        var shipmentService = EngineContext.Current.Resolve<IShipmentService>();
        var trackingNumbers = (await shipmentService.GetShipmentsByOrderIdAsync(order.Id, vendorId: vendorId))
            .OrderBy(s => s.CreatedOnUtc)
            .ThenBy(s => s.Id)
            .Select(s => s.TrackingNumber?.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        tokens.Add(new Token("Order.TrackingNumbers", string.Join(", ", trackingNumbers)));
        tokens.Add(new Token("Order.HasTrackingNumbers", trackingNumbers.Count > 0));

        //purchase order number
        var purchaseOrderNumber = await GetPurchaseOrderNumberAsync(order, localizationService);
        tokens.Add(new Token("Order.PurchaseOrderNumber", purchaseOrderNumber));
        tokens.Add(new Token("Order.IsPurchaseOrder", !string.IsNullOrEmpty(purchaseOrderNumber)));
    }

    /// <summary>
    /// Additional tokens of the order item
    /// </summary>
    /// <param name="messageTokenProvider">Message template token provider</param>
    /// <param name="tokens">List of already added tokens</param>
    /// <param name="orderItem">Order item</param>
    /// <param name="languageId">Language identifier</param>
    /// <param name="dateFormat">The currently selected customer time zone date and time pattern</param>
    public static async Task AddOrderItemTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, OrderItem orderItem, int languageId, Currency currency,
        string dateFormat = null, IProductService productService = null, IPriceFormatter priceFormatter = null,
        ILocalizationService localizationService = null, IPictureService pictureService = null, int position = 0, decimal currencyRate = 1)
    {
        if (orderItem == null)
            throw new ArgumentNullException(nameof(orderItem));

        productService ??= EngineContext.Current.Resolve<IProductService>();
        priceFormatter ??= EngineContext.Current.Resolve<IPriceFormatter>();
        localizationService ??= EngineContext.Current.Resolve<ILocalizationService>();
        pictureService ??= EngineContext.Current.Resolve<IPictureService>();
        var currencyService = EngineContext.Current.Resolve<ICurrencyService>();

        //line-item amounts in the order currency
        decimal OrderItemAmount(decimal amount) => currencyService.ConvertCurrency(amount, currencyRate);

        var product = await productService.GetProductByIdAsync(orderItem.ProductId);

        var productName = product != null
            ? await localizationService.GetLocalizedAsync(product, p => p.Name, languageId)
            : string.Empty;
        tokens.Add(new Token("Product.Name", productName));

        var sku = product != null ? await productService.FormatSkuAsync(product, orderItem.AttributesXml) : string.Empty;
        tokens.Add(new Token("Product.SKU", sku));

        tokens.Add(new Token("Product.Quantity", orderItem.Quantity.ToString()));

        var unitPriceExclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.UnitPriceExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Product.UnitPriceExclTax", unitPriceExclTaxInCustomerCurrency));
        var unitPriceInclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.UnitPriceInclTax), true, currency, languageId, true);
        tokens.Add(new Token("Product.UnitPriceInclTax", unitPriceInclTaxInCustomerCurrency));
        tokens.Add(new Token("Product.UnitPrice", unitPriceInclTaxInCustomerCurrency));

        var priceExclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.PriceExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Product.PriceExclTax", priceExclTaxInCustomerCurrency));
        var priceInclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.PriceInclTax), true, currency, languageId, true);
        tokens.Add(new Token("Product.PriceInclTax", priceInclTaxInCustomerCurrency));
        tokens.Add(new Token("Product.Price", priceInclTaxInCustomerCurrency));

        var discountAmountExclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.DiscountAmountExclTax), true, currency, languageId, false);
        tokens.Add(new Token("Product.DiscountExclTax", discountAmountExclTaxInCustomerCurrency));
        var discountAmountInclTaxInCustomerCurrency = await priceFormatter.FormatPriceAsync(OrderItemAmount(orderItem.DiscountAmountInclTax), true, currency, languageId, true);
        tokens.Add(new Token("Product.DiscountInclTax", discountAmountInclTaxInCustomerCurrency));

        //numeric item tokens (same values, without currency symbol)
        tokens.Add(new Token("Product.DiscountExclTax_Number", OrderItemAmount(orderItem.DiscountAmountExclTax).ToString("0.00", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Product.DiscountInclTax_Number", OrderItemAmount(orderItem.DiscountAmountInclTax).ToString("0.00", CultureInfo.InvariantCulture)));

        //tokens filled only when the discount is greater than zero
        var itemDiscountAmountExclTaxHasTax = orderItem.DiscountAmountExclTax > decimal.Zero ? discountAmountExclTaxInCustomerCurrency : string.Empty;
        tokens.Add(new Token("Product.DiscountExclTax.HasTax", itemDiscountAmountExclTaxHasTax));
        var itemDiscountAmountInclTaxHasTax = orderItem.DiscountAmountInclTax > decimal.Zero ? discountAmountInclTaxInCustomerCurrency : string.Empty;
        tokens.Add(new Token("Product.DiscountInclTax.HasTax", itemDiscountAmountInclTaxHasTax));

        tokens.Add(new Token("Product.AttributeDescription", orderItem.AttributeDescription ?? string.Empty, true));
        tokens.Add(new Token("Product.Position", position > 0 ? position.ToString() : string.Empty));

        tokens.Add(new Token("Product.AdminComment", product?.AdminComment ?? string.Empty));

        var productShortDescription = product != null
            ? await localizationService.GetLocalizedAsync(product, p => p.ShortDescription, languageId)
            : string.Empty;
        tokens.Add(new Token("Product.ShortDescription", HtmlSanitizationHelper.SanitizeHtml(productShortDescription) ?? string.Empty, true));

        var productFullDescription = product != null
            ? await localizationService.GetLocalizedAsync(product, p => p.FullDescription, languageId)
            : string.Empty;
        tokens.Add(new Token("Product.FullDescription", HtmlSanitizationHelper.SanitizeHtml(productFullDescription) ?? string.Empty, true));

        //first picture URL of the product
        var productPicture = product != null
            ? await pictureService.GetPicturesByProductIdAsync(product.Id, 1)
                .ContinueWith(t => t.Result.FirstOrDefault() is { } picture
                    ? pictureService.GetPictureUrlAsync(picture, targetSize: 0, showDefaultPicture: true).Result.Url
                    : string.Empty)
            : string.Empty;
        tokens.Add(new Token("Product.Picture", productPicture));

        tokens.Add(new Token("Product.DownloadId", product?.DownloadId ?? 0));
        tokens.Add(new Token("Product.LicenseDownloadId", orderItem.LicenseDownloadId?.ToString() ?? "0"));

        //item weight and rental dates
        tokens.Add(new Token("Product.Weight", orderItem.ItemWeight?.ToString("0.00") ?? "0.00"));
        var rentalStartDate = FormatDateTime(orderItem.RentalStartDateUtc, dateFormat, CultureInfo.CurrentCulture, "D");
        tokens.Add(new Token("Product.RentalStartDate", rentalStartDate));
        var rentalEndDate = FormatDateTime(orderItem.RentalEndDateUtc, dateFormat, CultureInfo.CurrentCulture, "D");
        tokens.Add(new Token("Product.RentalEndDate", rentalEndDate));
    }

    /// <summary>
    /// Additional tokens of the shipment
    /// </summary>
    /// <param name="messageTokenProvider">Message template token provider</param>
    /// <param name="tokens">List of already added tokens</param>
    /// <param name="shipment">Shipment</param>
    /// <param name="languageId">Language identifier</param>
    /// <param name="dateFormat">The currently selected customer time zone date and time pattern</param>
    public static async Task AddAdditionalShipmentTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, Shipment shipment, int languageId, string dateFormat = null)
    {
        if (shipment == null)
            throw new ArgumentNullException(nameof(shipment));

        var dateTimeHelper = EngineContext.Current.Resolve<IDateTimeHelper>();
        var customerService = EngineContext.Current.Resolve<ICustomerService>();
        var orderService = EngineContext.Current.Resolve<IOrderService>();
        var languageService = EngineContext.Current.Resolve<ILanguageService>();

        //shipment creation date in the customer time zone
        var createdOnStr = string.Empty;
        var order = await orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order != null)
        {
            var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);
            if (customer != null)
            {
                var createdOn = dateTimeHelper
                    .ConvertToUserTime(shipment.CreatedOnUtc, TimeZoneInfo.Utc, await dateTimeHelper.GetCustomerTimeZoneAsync(customer));
                var language = await languageService.GetLanguageByIdAsync(languageId);
                var culture = language != null ? new CultureInfo(language.LanguageCulture) : null;
                createdOnStr = FormatDateTime(createdOn, dateFormat, culture, "D");
            }
        }
        tokens.Add(new Token("Shipment.CreatedOn", createdOnStr));

        tokens.Add(new Token("Shipment.AdminComment", shipment.AdminComment ?? string.Empty));
    }

    /// <summary>
    /// Additional tokens of the shipment item
    /// </summary>
    /// <param name="messageTokenProvider">Message template token provider</param>
    /// <param name="tokens">List of already added tokens</param>
    /// <param name="shipmentItem">Shipment item</param>
    /// <param name="languageId">Language identifier</param>
    public static Task AddShipmentItemTokensAsync(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, ShipmentItem shipmentItem, int languageId)
    {
        if (shipmentItem == null)
            throw new ArgumentNullException(nameof(shipmentItem));

        tokens.Add(new Token("ShipmentItem.Quantity", shipmentItem.Quantity.ToString()));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Additional tokens of the order notes
    /// </summary>
    /// <param name="tokens">Token list</param>
    /// <param name="orderNotes">Order notes</param>
    public static void AddOrderNotesSummaryTokens(IList<Token> tokens, IList<OrderNote> orderNotes)
    {
        var count = orderNotes?.Count ?? 0;
        tokens.Add(new Token("OrderNotes.HasAny", count > 0));
        tokens.Add(new Token("OrderNotes.Count", count));
    }

    /// <summary>
    /// Additional tokens of the order note
    /// </summary>
    /// <param name="messageTokenProvider">Message template token provider</param>
    /// <param name="tokens">List of already added tokens</param>
    /// <param name="orderNote">Order note</param>
    /// <param name="orderService">Order service</param>
    /// <param name="dateTimeHelper">Date time helper</param>
    /// <param name="culture">Culture for a currently selected language</param>
    /// <param name="dateFormat">The currently selected customer time zone date and time pattern</param>
    /// <param name="timeZone">Customer time zone</param>
    public static void AddOrderNoteTokens(this IMessageTokenProvider messageTokenProvider, IList<Token> tokens, OrderNote orderNote, IOrderService orderService, 
        IDateTimeHelper dateTimeHelper, TimeZoneInfo timeZone, CultureInfo culture, string dateFormat = null)
    {
        if (orderNote == null)
            throw new ArgumentNullException(nameof(orderNote));

        //convert dates dates to a customer timezone and format them
        var createdOn = dateTimeHelper.ConvertToUserTime(orderNote.CreatedOnUtc, TimeZoneInfo.Utc, timeZone ?? TimeZoneInfo.Utc);
        tokens.Add(new Token("OrderNote.CreatedOn", FormatDateTime(createdOn, dateFormat, culture, "D")));
        tokens.Add(new Token("OrderNote.Note", orderService.FormatOrderNoteText(orderNote), true));
    }

    /// <summary>
    /// Gets a list of all allowed order tokens
    /// </summary>
    /// <returns>List of tokens</returns>
    public static IList<string> GetListOfAllowedOrderSummaryTokens()
    {
        //we should use the same values from the AddAdditionalOrderTokensAsync method
        return new List<string>
        {
            "Order.SubtotalInclTax",
            "Order.SubtotalExclTax",

            "Order.SubtotalInclTax.HasTax",

            "Order.SubTotalDiscount",
            "Order.SubTotalDiscountInclTax",
            "Order.SubTotalDiscountExclTax",
            
            "Order.Shipping",
            "Order.Shipping.Inc",
            "Order.Shipping.Exc",
            "Order.Shipping.HasShipping",
            
            "Order.PaymentMethod.Fee",
            "Order.PaymentMethod.FeeEx",
            "Order.PaymentMethod.HasFee",
            
            "Order.Tax",
            "Order.Tax.HasTax",

            "Order.Total",
            "Order.Total.HasAmount",

            "Order.Discount",
            "Order.Discount.HasDiscount",

            "Order.TaxRates",
            "Order.CurrencyRate",
            "Order.CurrencyCode",
            "Order.Code",
            "Order.CustomerFullName",
            "Order.Note",
            "Order.CreatedOn",
            "Order.DateCreated",
            "Order.Date",
            
            "Order.Tax_Number",
            "Order.Shipping_Number",
            "Order.Shipping_Number.Exc",
            "Order.PaymentMethod_Number.Fee",
            "Order.PaymentMethod_Number.FeeEx",
            "Order.SubTotalDiscountInclTax_Number",
            "Order.SubTotalDiscountExclTax_Number",
            "Order.Discount_Number",
            "Order.Total_Number",
            "Order.TrackingNumbers",
            "Order.HasTrackingNumbers",
            "Order.PaymentMethod",
            "Order.PurchaseOrderNumber",
            "Order.IsPurchaseOrder",
            "Order.PaymentStatus",
            "Order.ShippingStatus",
            "Order.OrderStatus"
        };
    }

    /// <summary>
    /// Gets a list of all allowed order item tokens
    /// </summary>
    /// <returns>List of tokens</returns>
    public static IList<string> GetListOfAllowedOrderItemTokens()
    {
        //we should use the same values from the AddOrderItemTokensAsync method
        return new List<string>
        {
            "Product.Quantity",
            "Product.Name",
            "Product.ShortDescription",
            "Product.FullDescription",
            "Product.Price",
            "Product.PriceInclTax",
            "Product.PriceExclTax",
            "Product.DiscountInclTax",
            "Product.DiscountInclTax.HasTax",
            "Product.DiscountExclTax",
            "Product.DiscountExclTax.HasTax",
            "Product.Position",
            "Product.AttributeDescription",
            "Product.AdminComment",
            "Product.SKU",
            "Product.UnitPriceExclTax",
            "Product.UnitPriceInclTax",
            "Product.UnitPrice",
            "Product.Picture",
            "Product.DownloadId",
            "Product.LicenseDownloadId",
            "Product.Weight",
            "Product.RentalStartDate",
            "Product.RentalEndDate",
            "Product.DiscountExclTax_Number",
            "Product.DiscountInclTax_Number"
        };
    }

    /// <summary>
    /// Gets a list of all allowed shipment item tokens
    /// </summary>
    /// <returns>List of tokens</returns>
    public static IList<string> GetListOfAllowedShipmentItemTokens()
    {
        //we should use the same values from the AddShipmentItemTokensAsync method
        return new List<string>
        {
            "ShipmentItem.Quantity"
        };
    }

    /// <summary>
    /// Gets a list of all allowed shipment tokens
    /// </summary>
    /// <returns>List of tokens</returns>
    public static IList<string> GetListOfAllowedShipmentTokens()
    {
        //we should use the same values from the AddAdditionalShipmentTokensAsync method
        return new List<string>
        {
            "Shipment.CreatedOn",
            "Shipment.AdminComment"
        };
    }

    /// <summary>
    /// Gets a list of all allowed order note tokens
    /// </summary>
    /// <returns>List of tokens</returns>
    public static IList<string> GetListOfAllowedOrderNoteTokens()
    {
        //we should use the same values from the AddOrderNoteTokens method
        return new List<string>
        {
            "OrderNote.CreatedOn",
            "OrderNote.Note"
        };
    }
}
