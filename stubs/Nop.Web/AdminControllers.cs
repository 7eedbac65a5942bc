// Stand-in for the nopCommerce host's admin pages: dashboard, plugins (install, uninstall,
// configure), system warnings and orders (the host's PDF service prints invoices and packing slips).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Areas.Admin.Controllers;

public class HomeController : BaseAdminController
{
    public IActionResult Index() => View();
}

public class PluginController : BaseAdminController
{
    public IActionResult List() => View(PluginManager.Plugins.Select(p => (p, PluginManager.Installed()?.GetValueOrDefault(p.SystemName))).ToList());

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        await PluginManager.InstallAsync(PluginManager.Plugins.First(p => p.SystemName == systemName));
        return RedirectToAction("List");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await PluginManager.UninstallAsync(PluginManager.Plugins.First(p => p.SystemName == systemName));
        return RedirectToAction("List");
    }

    public IActionResult Configure(string systemName) =>
        Redirect(PluginManager.Instance(PluginManager.Plugins.First(p => p.SystemName == systemName)).GetConfigurationPageUrl());
}

public class CommonController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;

    public CommonController(IEventPublisher eventPublisher) => _eventPublisher = eventPublisher;

    public async Task<IActionResult> Warnings()
    {
        var warnings = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }
}

public class OrderController : BaseAdminController
{
    private readonly IOrderService _orderService;
    private readonly IShipmentService _shipmentService;
    private readonly IPdfService _pdfService;

    public OrderController(IOrderService orderService, IShipmentService shipmentService, IPdfService pdfService)
    {
        _orderService = orderService;
        _shipmentService = shipmentService;
        _pdfService = pdfService;
    }

    public async Task<IActionResult> List()
    {
        var orders = await _orderService.SearchOrdersAsync();
        var rows = new List<(Nop.Core.Domain.Orders.Order, IList<Nop.Core.Domain.Shipping.Shipment>)>();
        foreach (var order in orders)
            rows.Add((order, await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)));
        return View(rows);
    }

    public async Task<IActionResult> PdfInvoice(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        using var stream = new MemoryStream();
        await _pdfService.PrintOrderToPdfAsync(stream, order);
        return File(stream.ToArray(), "application/pdf", $"order_{order.CustomOrderNumber}.pdf");
    }

    public async Task<IActionResult> PdfPackagingSlip(int id)
    {
        var shipment = await _shipmentService.GetShipmentByIdAsync(id);
        using var stream = new MemoryStream();
        await _pdfService.PrintPackagingSlipToPdfAsync(stream, shipment);
        return File(stream.ToArray(), "application/pdf", $"packagingslip_{shipment.Id}.pdf");
    }
}
