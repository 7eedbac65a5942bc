// Stand-in for the nopCommerce host's commerce services (orders, shipments, products, pictures,
// currency and prices, dates, e-mail accounts, message tokens, notifications) and its own plain PDF
// service, which the plug-in replaces and falls back to.
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        string FormatOrderNoteText(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        /// <summary>Orders of a store, the latest first.</summary>
        public Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue) =>
            _orderRepository.Table.Where(o => storeId == 0 || o.StoreId == storeId)
                .OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id).ToPagedListAsync(pageIndex, pageSize);

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0) =>
            await _orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListAsync();

        public Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => _orderItemRepository.GetByIdAsync(orderItemId);

        public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
            await _orderNoteRepository.Table.Where(n => n.OrderId == orderId && (displayToCustomer == null || n.DisplayToCustomer == displayToCustomer))
                .OrderBy(n => n.CreatedOnUtc).ToListAsync();

        /// <summary>The note's text as HTML: encoded, line breaks kept.</summary>
        public string FormatOrderNoteText(OrderNote orderNote) =>
            WebUtility.HtmlEncode(orderNote.Note ?? string.Empty).Replace("\r\n", "<br />").Replace("\n", "<br />");
    }

    /// <summary>Custom values stored with an order as XML.</summary>
    public class CustomValues : List<CustomValue>
    {
        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;

            foreach (var item in XDocument.Parse(customValuesXml).Descendants("item"))
            {
                var value = new CustomValue
                {
                    Name = (string)item.Element("key") ?? (string)item.Attribute("name"),
                    Value = (string)item.Element("value") ?? item.Value,
                    DisplayToCustomer = (bool?)item.Attribute("displayToCustomer") ?? true
                };
                if (!displayToCustomerOnly || value.DisplayToCustomer)
                    Add(value);
            }
        }
    }

    public class CustomValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool DisplayToCustomer { get; set; }
    }

    public interface IGiftCardService { }
    public interface IRewardPointService { }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IPagedList<Shipment>> GetAllShipmentsAsync(int orderId = 0, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, int vendorId = 0);
        Task<Shipment> GetShipmentByIdAsync(int shipmentId);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
    }

    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public Task<IPagedList<Shipment>> GetAllShipmentsAsync(int orderId = 0, int pageIndex = 0, int pageSize = int.MaxValue) =>
            _shipmentRepository.Table.Where(s => orderId == 0 || s.OrderId == orderId).OrderByDescending(s => s.CreatedOnUtc).ToPagedListAsync(pageIndex, pageSize);

        public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, int vendorId = 0) =>
            await _shipmentRepository.Table.Where(s => s.OrderId == orderId).ToListAsync();

        public Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

        public async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
            await _shipmentItemRepository.Table.Where(i => i.ShipmentId == shipmentId).ToListAsync();
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku ?? string.Empty);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax = false);
    }

    /// <summary>Formats an amount in the currency's locale, with its code when the locale is unknown.</summary>
    public class PriceFormatter : IPriceFormatter
    {
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax = false)
        {
            var text = !showCurrency ? price.ToString("N2", CultureInfo.InvariantCulture)
                : !string.IsNullOrEmpty(targetCurrency?.DisplayLocale) ? price.ToString("C", new CultureInfo(targetCurrency.DisplayLocale))
                : $"{price.ToString("N2", CultureInfo.InvariantCulture)} ({targetCurrency?.CurrencyCode})";
            if (showTax)
                text += priceIncludesTax ? " incl tax" : " excl tax";
            return Task.FromResult(text);
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository) => _currencyRepository = currencyRepository;

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            string.IsNullOrEmpty(currencyCode) ? Task.FromResult<Currency>(null) : _currencyRepository.Table.FirstOrDefaultAsync(c => c.CurrencyCode == currencyCode);

        public decimal ConvertCurrency(decimal amount, decimal exchangeRate) => amount * exchangeRate;
    }

    public interface ICountryService { }
    public interface IStateProvinceService { }
    public interface IMeasureService { }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone);
        Task<TimeZoneInfo> GetCustomerTimeZoneAsync(Customer customer);
    }

    public class DateTimeHelper : IDateTimeHelper
    {
        public DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone, destinationTimeZone);

        public Task<TimeZoneInfo> GetCustomerTimeZoneAsync(Customer customer) =>
            Task.FromResult(!string.IsNullOrEmpty(customer?.TimeZoneId) && TimeZoneInfo.TryFindSystemTimeZoneById(customer.TimeZoneId, out var zone) ? zone : TimeZoneInfo.Utc);
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true);
        string GetPictureFileName(Picture picture);
    }

    /// <summary>Pictures are files under wwwroot/images; their URL is on the store's URL.</summary>
    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly IStoreContext _storeContext;

        public PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository, IStoreContext storeContext)
        {
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
            _storeContext = storeContext;
        }

        public Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

        public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        {
            var query = from pp in _productPictureRepository.Table
                        join p in _pictureRepository.Table on pp.PictureId equals p.Id
                        where pp.ProductId == productId
                        orderby pp.DisplayOrder
                        select p;
            return await (recordsToReturn > 0 ? query.Take(recordsToReturn) : query).ToListAsync();
        }

        public async Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true)
        {
            if (picture == null)
                return (string.Empty, null);
            var store = await _storeContext.GetCurrentStoreAsync();
            return ($"{store.Url.TrimEnd('/')}/images/{GetPictureFileName(picture)}", picture);
        }

        public string GetPictureFileName(Picture picture) =>
            $"{picture.Id:0000000}_{picture.SeoFilename}.{picture.MimeType?.Split('/').Last() ?? "png"}";
    }

    public interface IThumbService { }

    public static class NopFileProviderExtensions
    {
        /// <summary>The folder of the picture files: wwwroot/images under the content root.</summary>
        public static string GetLocalImagesPath(this INopFileProvider fileProvider, MediaSettings mediaSettings) =>
            fileProvider.MapPath("~/wwwroot/images");
    }
}

namespace Nop.Services.Messages
{
    public static class TokenGroupNames
    {
        public const string StoreTokens = "Store tokens";
        public const string CustomerTokens = "Customer tokens";
        public const string OrderTokens = "Order tokens";
        public const string ShipmentTokens = "Shipment tokens";
    }

    public class Token
    {
        public Token(string key, object value, bool neverHtmlEncoded = false)
        {
            Key = key;
            Value = value;
            NeverHtmlEncoded = neverHtmlEncoded;
        }

        public string Key { get; }
        public object Value { get; }
        public bool NeverHtmlEncoded { get; }
        public override string ToString() => $"{Key}: {Value}";
    }

    public interface ITokenizer
    {
        string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode);
    }

    /// <summary>Replaces %Key% with the token's value, HTML-encoded unless the token says never.</summary>
    public class Tokenizer : ITokenizer
    {
        public string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode)
        {
            if (string.IsNullOrEmpty(template))
                return template;
            foreach (var token in tokens)
            {
                var value = Convert.ToString(token.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                if (htmlEncode && !token.NeverHtmlEncoded)
                    value = WebUtility.HtmlEncode(value);
                template = template.Replace($"%{token.Key}%", value, StringComparison.InvariantCultureIgnoreCase);
            }
            return template;
        }
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);
        Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0);
        Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
        Task AddShipmentTokensAsync(IList<Token> tokens, Shipment shipment, int languageId);
        Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups = null);
    }

    /// <summary>Store, order, customer and shipment tokens computed from the host's data.</summary>
    public class MessageTokenProvider : IMessageTokenProvider
    {
        private static readonly Dictionary<string, string[]> _allowedTokens = new()
        {
            [TokenGroupNames.StoreTokens] = new[] { "%Store.Name%", "%Store.URL%", "%Store.Email%", "%Store.CompanyName%", "%Store.CompanyAddress%", "%Store.CompanyPhoneNumber%", "%Store.CompanyVat%" },
            [TokenGroupNames.OrderTokens] = new[] { "%Order.OrderNumber%", "%Order.CustomerFullName%", "%Order.CustomerEmail%", "%Order.BillingFirstName%", "%Order.BillingLastName%", "%Order.BillingPhoneNumber%", "%Order.BillingEmail%", "%Order.BillingCompany%", "%Order.BillingAddress1%", "%Order.BillingAddress2%", "%Order.BillingCity%", "%Order.BillingZipPostalCode%", "%Order.BillingCountry%", "%Order.ShippingMethod%", "%Order.ShippingFirstName%", "%Order.ShippingLastName%", "%Order.ShippingAddress1%", "%Order.ShippingCity%", "%Order.ShippingZipPostalCode%", "%Order.ShippingCountry%", "%Order.PaymentMethod%", "%Order.VatNumber%", "%Order.CreatedOn%" },
            [TokenGroupNames.CustomerTokens] = new[] { "%Customer.Email%", "%Customer.FullName%", "%Customer.VatNumber%" },
            [TokenGroupNames.ShipmentTokens] = new[] { "%Shipment.ShipmentNumber%", "%Shipment.TrackingNumber%" }
        };

        private readonly IRepository<Address> _addressRepository;
        private readonly IRepository<Country> _countryRepository;
        private readonly IRepository<Customer> _customerRepository;

        public MessageTokenProvider(IRepository<Address> addressRepository, IRepository<Country> countryRepository, IRepository<Customer> customerRepository)
        {
            _addressRepository = addressRepository;
            _countryRepository = countryRepository;
            _customerRepository = customerRepository;
        }

        public Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
        {
            tokens.Add(new Token("Store.Name", store.Name));
            tokens.Add(new Token("Store.URL", store.Url, true));
            tokens.Add(new Token("Store.Email", emailAccount?.Email));
            tokens.Add(new Token("Store.CompanyName", store.CompanyName));
            tokens.Add(new Token("Store.CompanyAddress", store.CompanyAddress));
            tokens.Add(new Token("Store.CompanyPhoneNumber", store.CompanyPhoneNumber));
            tokens.Add(new Token("Store.CompanyVat", store.CompanyVat));
            return Task.CompletedTask;
        }

        public async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0)
        {
            var billing = await _addressRepository.GetByIdAsync(order.BillingAddressId) ?? new Address();
            var shipping = await _addressRepository.GetByIdAsync(order.ShippingAddressId) ?? new Address();
            tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
            tokens.Add(new Token("Order.CustomerFullName", $"{billing.FirstName} {billing.LastName}".Trim()));
            tokens.Add(new Token("Order.CustomerEmail", billing.Email));
            tokens.Add(new Token("Order.BillingFirstName", billing.FirstName));
            tokens.Add(new Token("Order.BillingLastName", billing.LastName));
            tokens.Add(new Token("Order.BillingPhoneNumber", billing.PhoneNumber));
            tokens.Add(new Token("Order.BillingEmail", billing.Email));
            tokens.Add(new Token("Order.BillingCompany", billing.Company));
            tokens.Add(new Token("Order.BillingAddress1", billing.Address1));
            tokens.Add(new Token("Order.BillingAddress2", billing.Address2));
            tokens.Add(new Token("Order.BillingCity", billing.City));
            tokens.Add(new Token("Order.BillingZipPostalCode", billing.ZipPostalCode));
            tokens.Add(new Token("Order.BillingCountry", (await _countryRepository.GetByIdAsync(billing.CountryId))?.Name));
            tokens.Add(new Token("Order.ShippingMethod", order.ShippingMethod));
            tokens.Add(new Token("Order.ShippingFirstName", shipping.FirstName));
            tokens.Add(new Token("Order.ShippingLastName", shipping.LastName));
            tokens.Add(new Token("Order.ShippingAddress1", shipping.Address1));
            tokens.Add(new Token("Order.ShippingCity", shipping.City));
            tokens.Add(new Token("Order.ShippingZipPostalCode", shipping.ZipPostalCode));
            tokens.Add(new Token("Order.ShippingCountry", (await _countryRepository.GetByIdAsync(shipping.CountryId))?.Name));
            tokens.Add(new Token("Order.PaymentMethod", order.PaymentMethodSystemName));
            tokens.Add(new Token("Order.VatNumber", order.VatNumber));
            tokens.Add(new Token("Order.CreatedOn", order.CreatedOnUtc.ToString("D", CultureInfo.InvariantCulture)));
        }

        public async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
        {
            var customer = await _customerRepository.GetByIdAsync(customerId) ?? new Customer();
            tokens.Add(new Token("Customer.Email", customer.Email));
            tokens.Add(new Token("Customer.FullName", $"{customer.FirstName} {customer.LastName}".Trim()));
            tokens.Add(new Token("Customer.VatNumber", customer.VatNumber));
        }

        public Task AddShipmentTokensAsync(IList<Token> tokens, Shipment shipment, int languageId)
        {
            tokens.Add(new Token("Shipment.ShipmentNumber", shipment.Id));
            tokens.Add(new Token("Shipment.TrackingNumber", shipment.TrackingNumber));
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups = null) =>
            Task.FromResult(_allowedTokens.Where(g => tokenGroups == null || tokenGroups.Contains(g.Key)).SelectMany(g => g.Value));
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository) => _emailAccountRepository = emailAccountRepository;

        public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

        public async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => await _emailAccountRepository.Table.OrderBy(a => a.Id).ToListAsync();
    }

    public enum NotifyType { Success, Error, Warning }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications in TempData for the next page; the layout shows and clears them.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        private void Add(NotifyType type, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = Read(tempData);
            list.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = System.Text.Json.JsonSerializer.Serialize(list);
        }

        /// <summary>The pending notifications, removed from TempData.</summary>
        public static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData[TempDataKey] is string json ? System.Text.Json.JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();
    }
}

namespace Nop.Services.Attributes
{
    public interface IAttributeFormatter<TAttribute, TAttributeValue> { }
}

namespace Nop.Services.Html
{
    public interface IHtmlFormatter { }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService { }
    public interface IPaymentPluginManager { }
}

namespace Nop.Services.Vendors
{
    public interface IVendorService { }
}

namespace Nop.Services.Common
{
    using Nop.Services.Attributes;
    using Nop.Services.Catalog;
    using Nop.Services.Configuration;
    using Nop.Services.Directory;
    using Nop.Services.Helpers;
    using Nop.Services.Html;
    using Nop.Services.Localization;
    using Nop.Services.Media;
    using Nop.Services.Orders;
    using Nop.Services.Payments;
    using Nop.Services.Shipping;
    using Nop.Services.Stores;
    using Nop.Services.Vendors;

    public interface IAddressService { }

    /// <summary>The services that the host's PDF service takes but the stand-in never calls.</summary>
    public class UnusedHostServices : IAddressService, IAttributeFormatter<AddressAttribute, AddressAttributeValue>, ICountryService,
        IGiftCardService, IHtmlFormatter, IMeasureService, IPaymentPluginManager, IPaymentService, IRewardPointService,
        IStateProvinceService, IThumbService, IVendorService
    {
    }

    public interface IPdfService
    {
        Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null, Vendor vendor = null);
        Task PrintPackagingSlipToPdfAsync(Stream stream, Shipment shipment, Language language = null);
    }

    /// <summary>The host's own PDF service: a plain one-page document with the order number.</summary>
    public class PdfService : IPdfService
    {
        protected readonly ICurrencyService _currencyService;
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly INopFileProvider _fileProvider;
        protected readonly ILanguageService _languageService;
        protected readonly ILocalizationService _localizationService;
        protected readonly IOrderService _orderService;
        protected readonly IPictureService _pictureService;
        protected readonly IPriceFormatter _priceFormatter;
        protected readonly IProductService _productService;
        protected readonly ISettingService _settingService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IStoreContext _storeContext;
        protected readonly IStoreService _storeService;
        protected readonly IWorkContext _workContext;

        public PdfService(AddressSettings addressSettings, CatalogSettings catalogSettings, CurrencySettings currencySettings, IAddressService addressService,
            IAttributeFormatter<AddressAttribute, AddressAttributeValue> addressAttributeFormatter, ICountryService countryService, ICurrencyService currencyService,
            IDateTimeHelper dateTimeHelper, IGiftCardService giftCardService, IHtmlFormatter htmlFormatter, ILanguageService languageService,
            ILocalizationService localizationService, IMeasureService measureService, INopFileProvider fileProvider, IOrderService orderService,
            IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IPictureService pictureService, IPriceFormatter priceFormatter,
            IProductService productService, IRewardPointService rewardPointService, ISettingService settingService, IShipmentService shipmentService,
            IStateProvinceService stateProvinceService, IStoreContext storeContext, IStoreService storeService, IThumbService thumbService,
            IVendorService vendorService, IWorkContext workContext, MeasureSettings measureSettings, TaxSettings taxSettings, VendorSettings vendorSettings)
        {
            _currencyService = currencyService;
            _dateTimeHelper = dateTimeHelper;
            _fileProvider = fileProvider;
            _languageService = languageService;
            _localizationService = localizationService;
            _orderService = orderService;
            _pictureService = pictureService;
            _priceFormatter = priceFormatter;
            _productService = productService;
            _settingService = settingService;
            _shipmentService = shipmentService;
            _storeContext = storeContext;
            _storeService = storeService;
            _workContext = workContext;
        }

        public virtual Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null, Vendor vendor = null) =>
            WritePlainPdfAsync(stream, $"Order #{order.CustomOrderNumber}");

        public virtual async Task PrintPackagingSlipToPdfAsync(Stream stream, Shipment shipment, Language language = null)
        {
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
            await WritePlainPdfAsync(stream, $"Packing slip: shipment #{shipment.Id}, order #{order?.CustomOrderNumber}");
        }

        /// <summary>Writes a one-page PDF 1.4 document with one line of Helvetica text.</summary>
        private static async Task WritePlainPdfAsync(Stream stream, string text)
        {
            var escaped = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var content = $"BT /F1 18 Tf 72 770 Td ({escaped}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            await stream.WriteAsync(bytes);
        }
    }
}
