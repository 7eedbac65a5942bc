/*
 * Runs the plugin's install, update and uninstall steps in order, resolving each service from the
 * engine container when it is needed. Install repairs the schema, loads locale resources, saves
 * default settings with Version 113, checks the wkhtml and TinyMCE library files, seeds a starter
 * PDF template and registers activity log types before calling the base install. Update repeats
 * the schema, locale, activity-log and library steps and raises a stored version below 113 to 113.
 * Uninstall removes the locales and deletes the activity log types listed in the shared
 * _activityLogTypes table.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PDFInvoice.Data;
using MelveVo.Plugin.Misc.PDFInvoice.Extentions;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Logging;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Menu;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Logging;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using MelveVo.Plugin.Misc.PDFInvoice;

namespace MelveVo.Plugin.Misc.PDFInvoice
{
    public class PDFInvoicePlugin : BasePlugin, IMiscPlugin
    {
        #region Filds
        /// <summary>
        /// Used only to build the configuration page URL from the store's location.
        /// </summary>
        private readonly IWebHelper _webHelper;
        #endregion Filds

        public PDFInvoicePlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The two strings are joined with nothing between them, so any path separator has to
            // come from the store location or the route constant.
            return $"{_webHelper.GetStoreLocation()}{Constants.PDFInvoiceConfigurationRouteName}";
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            // Runs before any step below that reads or writes plugin data.
            await SchemaRepair.EnsureSchemaAsync();
            await InstallLocaleResources.InstallAsync();

            //settings
            await EngineContext.Current.Resolve<ISettingService>().SaveSettingAsync(new PDFInvoiceSettings
            {
                SerialNumber = "",
                showDebugInfo = false,
                Version = 113
            });
             


            // Both library checks run here on install and again at the end of UpdateAsync.
            await WkHtmlLibraryExtentions.CheckDllLibrrayFileAsync(false);
            await TinyMCELibraryExtentions.CheckTinyMCELibraryAsync(false);

            // Seeding errors are logged and swallowed, so install still goes on to activity log
            // registration and the base install.
            await InstallStarterTemplateAsync();
            await RegisterActivityLogTypesAsync();
            // Called last, so an exception from any earlier step except template seeding means the
            // base install does not run.
            await base.InstallAsync();
        }

        private static async Task RegisterActivityLogTypesAsync()
        {
            var repository = EngineContext.Current.Resolve<IRepository<ActivityLogType>>();
            // Loads every existing keyword in one query and skips the ones already present.
            // Install and update can therefore both call this without duplicating rows: if only
            // DownloadInvoice exists, the other three entries are inserted.
            var existingKeywords = await repository.Table.Select(t => t.SystemKeyword).ToListAsync();
            foreach (var (keyword, name) in _activityLogTypes)
            {
                if (existingKeywords.Contains(keyword)) continue;
                await repository.InsertAsync(new ActivityLogType { SystemKeyword = keyword, Name = name, Enabled = true }, true);
            }
        }

        private static async Task InstallStarterTemplateAsync()
        {
            try
            {
                var templateService = EngineContext.Current.Resolve<IPDFTemplateService>();
                // A null template is not an error; nothing is inserted in that case.
                var template = await templateService.CreateTemplateFromPreconfiguredAsync(Constants.Preconfigtemplatename);
                if (template != null)
                {
                    await templateService.InsertPDFTemplateAsync(template);
                }
            }
            catch (Exception ex)
            {
                var logger = EngineContext.Current.Resolve<Nop.Services.Logging.ILogger>();
                await logger.ErrorAsync("PDFInvoice InstallMarker error", ex);
            }
        }

        private async Task UnRegisterActivityLogType()
        {
            var logRepository = EngineContext.Current.Resolve<IRepository<ActivityLogType>>();

            var keywords = _activityLogTypes.Select(type => type.SystemKeyword).ToList();
            // Rows are matched by keyword against the four entries in _activityLogTypes, so log
            // types belonging to other plugins stay untouched.
            var records = logRepository.Table.Where(t => keywords.Contains(t.SystemKeyword)).ToList();
            await logRepository.DeleteAsync(records);
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //locales
            await InstallLocaleResources.UnInstallAsync(Constants.PDFInvoicePluginName);
            
            //activity log
            await UnRegisterActivityLogType();
            
            // The base uninstall runs only after the locales and log types are removed.
            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Update does not seed a starter template; it only repairs the schema, refreshes
            // resources and registers log types.
            await SchemaRepair.EnsureSchemaAsync();
            await InstallLocaleResources.UpdateAsync();
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var setting = EngineContext.Current.Resolve<PDFInvoiceSettings>();
            // The stored settings are saved only when their version is below 113. For example, a
            // stored Version 110 becomes 113 and the whole settings object is saved, while a
            // stored 113 or higher is left as it is.
            if (setting.Version < 113)
            {
                setting.Version = 113;
                await settingService.SaveSettingAsync(setting);
            }



            await RegisterActivityLogTypesAsync();

            await WkHtmlLibraryExtentions.CheckDllLibrrayFileAsync(false);
            await TinyMCELibraryExtentions.CheckTinyMCELibraryAsync(false);
        }
        #endregion

        #region Activity log

        /// <summary>
        /// Both registration and removal use this table. Each keyword is paired with the display
        /// name stored on insert, and a new entry is registered on the next install or update.
        /// </summary>
        private static readonly (string SystemKeyword, string Name)[] _activityLogTypes = new[]
        {
            (PDFInvoiceActivityLogTypes.DownloadInvoice, "PDFInvoice downloaded an invoice"),
            (PDFInvoiceActivityLogTypes.DownloadInvoiceId, "PDFInvoice downloaded an invoice by ID"),
            (PDFInvoiceActivityLogTypes.SendInvoiceToCustomer, "PDFInvoice sent an invoice to the customer"),
            (PDFInvoiceActivityLogTypes.EditPDFTemplate, "PDFInvoice edited an invoice template"),
        };

        #endregion
    }
}
