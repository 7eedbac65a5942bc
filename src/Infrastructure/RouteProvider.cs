using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure;

/// <summary>
/// Represents the plug-in's routes (the admin menu's links)
/// </summary>
public class RouteProvider : IRouteProvider
{
    #region Methods

    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute("MelveVo.PDFInvoice.ConfigTemplate", "Admin/MelveVoPDFInvoiceAdmin/ConfigTemplate",
            defaults: new { controller = "PDFInvoiceAdmin", action = "List", area = "Admin" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PDFInvoice.ConfigConfig", "Admin/MelveVoPDFInvoiceAdmin/ConfigConfig",
            defaults: new { controller = "PDFInvoiceSettings", action = "Configure", area = "Admin" });

        //the logo picture is set on the configuration page
        endpointRouteBuilder.MapControllerRoute("MelveVo.PDFInvoice.ConfigLogo", "Admin/MelveVoPDFInvoiceAdmin/ConfigLogo",
            defaults: new { controller = "PDFInvoiceSettings", action = "Configure", area = "Admin" });

        endpointRouteBuilder.MapControllerRoute("MelveVo.PDFInvoice.ConfigLog", "Admin/MelveVoPDFInvoiceAdmin/ConfigLog",
            defaults: new { controller = "PDFInvoiceSettings", action = "GetLogFile", area = "Admin" });
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;

    #endregion
}
