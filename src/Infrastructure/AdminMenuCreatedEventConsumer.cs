/*
 * Adds this plugin's entries to the admin menu when the menu-created event is raised. It stops
 * early, leaving the menu unchanged, when the event carries no root menu or the current user lacks
 * the plugin's configuration permission. Otherwise it finds or creates a shared group node under
 * the root and adds a localized plugin item to that group. It then re-sorts the group by title and
 * attaches four localized child links that point at the plugin's admin controller actions.
 */
using System.Linq;
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;

namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure
{
    public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPermissionService _permissionService;

        public AdminMenuCreatedEventConsumer(ILocalizationService localizationService, IPermissionService permissionService)
        {
            _localizationService = localizationService;
            _permissionService = permissionService;
        }            

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            // With no root there is nowhere to attach nodes, so the handler returns and adds
            // nothing.
            if (eventMessage.RootMenuItem is null)
                return;

            // Users without this permission get no plugin nodes at all, and the group node is not
            // created for them either.
            if (!await _permissionService.AuthorizeAsync(MelveVo.Plugin.Misc.PDFInvoice.Helpers.PluginPermissionProvider.ManageConfiguration))
                return;

            var rootMenu = eventMessage.RootMenuItem;
            // The group is matched by SystemName, so a node with this name that is already in the
            // root is reused, and its items share one group instead of a second one being created.
            var companyNode = rootMenu.ChildNodes.FirstOrDefault(x => x.SystemName == "MelveVo.Company");
            if (companyNode == null)
            {
                // The group's title is the literal system name, not a localized resource.
                companyNode = new()
                {
                    Visible = true,
                    SystemName = "MelveVo.Company",
                    Title = "MelveVo.Company",
                    IconClass = "fa-solid fa-building"
                };
                rootMenu.ChildNodes.Add(companyNode);
            }

            // No Url is set on this item, so it only acts as the parent of the four links added
            // below.
            var pluginMenuItem = new Nop.Web.Framework.Menu.AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.PDFInvoice.Title"),
                Visible = true,
                SystemName = "MelveVo.Plugin.Misc.PDFInvoice",
                IconClass = "fa-brands fa-pagelines"
            };
            companyNode.ChildNodes.Add(pluginMenuItem);

            // OrderBy is stable, so items with equal titles keep their insertion order. Assigning
            // the new list replaces the group's collection, but the group stays in the root
            // because the node object itself is unchanged.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

            var templatesNode = new Nop.Web.Framework.Menu.AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Templates"),
                Url = "/Admin/MelveVoPDFInvoiceAdmin/ConfigTemplate",
                Visible = true,
                SystemName = "MelveVo.Plugin.Misc.PDFInvoice.Templates",
                IconClass = "far fa-dot-circle"
            };
            // The four links are appended in a fixed order (templates, config, logos, logs) and
            // are never sorted, so they keep this insertion order.
            pluginMenuItem.ChildNodes.Add(templatesNode);

            var configNode = new Nop.Web.Framework.Menu.AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Config"),
                Url = "/Admin/MelveVoPDFInvoiceAdmin/ConfigConfig",
                Visible = true,
                SystemName = "MelveVo.Plugin.Misc.PDFInvoice.Config",
                IconClass = "far fa-dot-circle"
            };
            pluginMenuItem.ChildNodes.Add(configNode);

            var logoNode = new Nop.Web.Framework.Menu.AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Logos"),
                Url = "/Admin/MelveVoPDFInvoiceAdmin/ConfigLogo",
                Visible = true,
                SystemName = "MelveVo.Plugin.Misc.PDFInvoice.Logos",
                IconClass = "far fa-dot-circle"
            };
            pluginMenuItem.ChildNodes.Add(logoNode);

            var logNode = new Nop.Web.Framework.Menu.AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Logs"),
                Url = "/Admin/MelveVoPDFInvoiceAdmin/ConfigLog",
                Visible = true,
                SystemName = "MelveVo.Plugin.Misc.PDFInvoice.Logs",
                IconClass = "far fa-dot-circle"
            };
            pluginMenuItem.ChildNodes.Add(logNode);
        }        
    }
}
