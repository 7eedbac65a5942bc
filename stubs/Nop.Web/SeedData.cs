// Stand-in for the nopCommerce host's installation data: one store, one language, one currency, an
// admin with roles, products, an order with items and a note, a shipment, an e-mail account and
// picture files for the logo and a product.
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
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;

namespace Nop.Web;

public static class SeedData
{
    private const string LogoPng = "iVBORw0KGgoAAAANSUhEUgAAAHgAAAAoCAIAAAC6iKlyAAAAUklEQVR42u3QQQ0AAAgEoEtiMCOa0hbOBxsJSPVwIApEi0a0aNEWRItGtGjRFkSLRrRo0YgWjWjRohEtGtGiRSNaNKJFi0a0aESLFo1o0Yj+ZwGQdT68OIOcQQAAAABJRU5ErkJggg==";
    private const string ProductPng = "iVBORw0KGgoAAAANSUhEUgAAACgAAAAoCAIAAAADnC86AAAAMElEQVR42u3NQQkAAAgEsEtiTiMayxKCn8H+y3S9iFgsFovFYrFYLBaLxWKxWHxnAauJi/n4AC98AAAAAElFTkSuQmCC";

    private static async Task<T> InsertAsync<T>(T entity) where T : BaseEntity
    {
        await EngineContext.Current.Resolve<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    public static async Task SeedAsync(string contentRoot, string urls)
    {
        var storeUrl = (urls?.Split(';').FirstOrDefault() ?? "http://localhost").TrimEnd('/') + "/";
        var language = await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 });
        var store = await InsertAsync(new Store
        {
            Name = "Your store name", Url = storeUrl, Hosts = new Uri(storeUrl).Host, DefaultLanguageId = language.Id,
            CompanyName = "Your company name", CompanyAddress = "21 West 52nd Street, New York", CompanyPhoneNumber = "(123) 456-78901", CompanyVat = "US123456789"
        });
        await InsertAsync(new Currency { Name = "US Dollar", CurrencyCode = "USD", DisplayLocale = "en-US", Rate = 1 });
        var country = await InsertAsync(new Country { Name = "United States" });

        var admin = await InsertAsync(new Customer { Email = "admin@yourstore.com", FirstName = "John", LastName = "Smith", VatNumber = "US987654321" });
        foreach (var (name, systemName, assigned) in new[] { ("Administrators", "Administrators", true), ("Registered", "Registered", true), ("Wholesale", "Wholesale", false) })
        {
            var role = await InsertAsync(new CustomerRole { Name = name, SystemName = systemName, Active = true });
            if (assigned)
                await InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });
        }

        var emailAccount = await InsertAsync(new EmailAccount { Email = "sales@yourstore.com", DisplayName = "Store name" });

        //pictures: files under wwwroot/images
        var pictureService = EngineContext.Current.Resolve<IPictureService>();
        var imagesPath = Path.Combine(contentRoot, "wwwroot", "images");
        Directory.CreateDirectory(imagesPath);
        async Task<Picture> PictureAsync(string seoName, string base64)
        {
            var picture = await InsertAsync(new Picture { MimeType = "image/png", SeoFilename = seoName });
            await File.WriteAllBytesAsync(Path.Combine(imagesPath, pictureService.GetPictureFileName(picture)), Convert.FromBase64String(base64));
            return picture;
        }
        var logo = await PictureAsync("logo", LogoPng);

        var products = new[]
        {
            await InsertAsync(new Product { Name = "Apple MacBook Pro", Sku = "AP_MBP_13", ShortDescription = "A laptop." }),
            await InsertAsync(new Product { Name = "Leica T Mirrorless Digital Camera", Sku = "LT_MDC", ShortDescription = "A camera." }),
            await InsertAsync(new Product { Name = "Nike Floral Roshe Customized Running Shoes", Sku = "NK_FRC_RS", ShortDescription = "Shoes." })
        };
        var productPicture = await PictureAsync("camera", ProductPng);
        await InsertAsync(new ProductPicture { ProductId = products[1].Id, PictureId = productPicture.Id, DisplayOrder = 1 });

        var address = await InsertAsync(new Address
        {
            FirstName = "Steve", LastName = "Gates", Email = "steve_gates@nopCommerce.com", Company = "Steve Company", CountryId = country.Id,
            City = "New York", Address1 = "750 Bel Air Rd.", ZipPostalCode = "10001", PhoneNumber = "87654321"
        });

        var order = await InsertAsync(new Order
        {
            CustomOrderNumber = "1001", StoreId = store.Id, CustomerId = admin.Id, BillingAddressId = address.Id, ShippingAddressId = address.Id,
            CustomerLanguageId = language.Id, CustomerCurrencyCode = "USD", CurrencyRate = 1, OrderShippingInclTax = 10, OrderShippingExclTax = 10,
            TaxRates = "0:0;", PaymentMethodSystemName = "Payments.CheckMoneyOrder", ShippingMethod = "Ground",
            OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid, ShippingStatus = ShippingStatus.PartiallyShipped, CreatedOnUtc = DateTime.UtcNow
        });
        var items = new List<OrderItem>();
        foreach (var (product, quantity, price) in new[] { (products[0], 1, 1800m), (products[1], 2, 530m), (products[2], 3, 40m) })
            items.Add(await InsertAsync(new OrderItem
            {
                OrderId = order.Id, ProductId = product.Id, Quantity = quantity, UnitPriceInclTax = price, UnitPriceExclTax = price,
                PriceInclTax = price * quantity, PriceExclTax = price * quantity, AttributeDescription = string.Empty
            }));
        order.OrderSubtotalInclTax = order.OrderSubtotalExclTax = items.Sum(i => i.PriceInclTax);
        order.OrderTotal = order.OrderSubtotalInclTax + order.OrderShippingInclTax;
        await EngineContext.Current.Resolve<IRepository<Order>>().UpdateAsync(order);
        await InsertAsync(new OrderNote { OrderId = order.Id, Note = "Please deliver after 5 pm.", DisplayToCustomer = true, CreatedOnUtc = DateTime.UtcNow });

        var shipment = await InsertAsync(new Shipment { OrderId = order.Id, TrackingNumber = "1Z999AA10123456784", AdminComment = "First parcel", CreatedOnUtc = DateTime.UtcNow });
        await InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = items[0].Id, Quantity = 1 });
        await InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = items[1].Id, Quantity = 1 });

        var settingService = EngineContext.Current.Resolve<ISettingService>();
        await settingService.SaveSettingAsync(new PdfSettings { LogoPictureId = logo.Id });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });

        //the host's own resources that the plug-in uses
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Configuration.Updated"] = "The settings have been updated successfully.",
            ["Admin.Common.Select"] = "Select",
            ["Admin.Common.All"] = "All"
        });
    }
}
