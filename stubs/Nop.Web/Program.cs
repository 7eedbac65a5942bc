// Stand-in for the nopCommerce host program: registers the host's services, finds the plug-in in
// Plugins/*/plugin.json, runs its start-up, routes and consumers, installs it on first start,
// updates it when its version is newer, and serves the admin pages and a refusing licence server;
// its default HTTP client answers for the libraries' download servers (DownloadServers).
using System.Reflection;
using FluentMigrator.Runner;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Factories;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;
Directory.CreateDirectory(Path.Combine(contentRoot, "App_Data"));
var connectionString = $"Data Source={Path.Combine(contentRoot, "App_Data", "nop.db")}";

var plugins = PluginManager.Load(contentRoot);
var assemblies = new[] { typeof(BaseEntity).Assembly, typeof(Program).Assembly }.Concat(plugins.Select(p => p.Assembly)).ToList();
var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();

var services = builder.Services;
services.AddHttpContextAccessor();
services.AddTransient<DownloadServers>();
services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler<DownloadServers>();
var mvc = services.AddControllersWithViews(options => options.Filters.Add<ValidationFilter>())
    .AddRazorRuntimeCompilation(options => plugins.ToList().ForEach(p => options.AdditionalReferencePaths.Add(p.Assembly.Location)));
foreach (var plugin in plugins)
    mvc.PartManager.ApplicationParts.Add(new AssemblyPart(plugin.Assembly));

//data
services.AddScoped(_ => new NopDataConnection(connectionString));
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddFluentMigratorCore().ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(typeof(Program).Assembly).For.Migrations());

//host services
services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
services.AddSingleton<IEventPublisher, EventPublisher>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<IWorkContext, WorkContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<ILanguageService, LanguageService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddScoped<ICustomerActivityService, CustomerActivityService>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<IAclService, AclService>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IStoreMappingService, StoreMappingService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<IShipmentService, ShipmentService>();
services.AddScoped<IProductService, ProductService>();
services.AddScoped<IPriceFormatter, PriceFormatter>();
services.AddScoped<ICurrencyService, CurrencyService>();
services.AddScoped<IDateTimeHelper, DateTimeHelper>();
services.AddScoped<IPictureService, PictureService>();
services.AddScoped<IEmailAccountService, EmailAccountService>();
services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
services.AddScoped<ITokenizer, Tokenizer>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IBaseAdminModelFactory, BaseAdminModelFactory>();
services.AddScoped<AclSupportedModelFactory>();
services.AddScoped<IAclSupportedModelFactory>(sp => sp.GetRequiredService<AclSupportedModelFactory>());
services.AddScoped<IStoreMappingSupportedModelFactory>(sp => sp.GetRequiredService<AclSupportedModelFactory>());
foreach (var unused in typeof(UnusedHostServices).GetInterfaces())
    services.AddSingleton(unused, typeof(UnusedHostServices));
services.AddScoped<IPdfService, PdfService>();

//every settings type, loaded for the current store
foreach (var settingsType in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
    services.AddScoped(settingsType, sp => sp.GetRequiredService<ISettingService>()
        .LoadSettingAsync(settingsType, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0).GetAwaiter().GetResult());

//every consumer and validator
foreach (var type in types)
{
    foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(IConsumer<>) || i.GetGenericTypeDefinition() == typeof(IValidator<>))))
        services.AddScoped(contract, type);
}

//the plug-ins' start-up runs after the host's registrations, so that its registrations win
var startups = types.Where(t => typeof(INopStartup).IsAssignableFrom(t)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

using (EngineContext.Current.BeginScope())
{
    await PluginManager.InitializeAsync(plugins, contentRoot, builder.Configuration["urls"]);
    foreach (var startup in startups)
        startup.Configure(app);
}

foreach (var (folder, requestPath) in new[] { ("wwwroot", ""), ("Plugins", "/Plugins") })
{
    Directory.CreateDirectory(Path.Combine(contentRoot, folder));
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(contentRoot, folder)), RequestPath = requestPath });
}
app.UseRouting();

app.MapGet("/", () => Results.Redirect("/Admin"));
app.Map("/license-server/{**path}", () => Results.Json(new { message = "The licence server refuses this request." }, statusCode: StatusCodes.Status403Forbidden));
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
foreach (var routeProvider in types.Where(t => typeof(IRouteProvider).IsAssignableFrom(t)).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderBy(r => r.Priority))
    routeProvider.RegisterRoutes(app);

app.Run();

public partial class Program { }
