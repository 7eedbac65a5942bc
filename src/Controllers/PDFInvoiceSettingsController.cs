/*
 * Serves the plugin's admin settings page and its maintenance actions. The GET Configure action
 * runs the library checks, loads PDFInvoiceSettings for the active store scope into a
 * ConfigureModel, adds licence details and raises warnings before rendering the plugin view. The
 * POST action writes the model back to settings, clears the setting caches and then re-renders the
 * page through the GET action. The log, library-download and trial actions each post notifications
 * and redirect to Configure, so their messages are persisted for the next request and appear once
 * the page reloads.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Net.Http;
using Nop.Web;
using Nop.Services.Common;
using MelveVo.Plugin.Misc.PDFInvoice.Extentions;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using System.Runtime.InteropServices;
using AngleSharp.Common;

namespace MelveVo.Plugin.Misc.PDFInvoice.Controllers
{
    public class PDFInvoiceSettingsController : BaseAdminController
    {

        #region Fields

        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IPdfService _pdfService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly INopFileProvider _fileProvider;
        private readonly IWebHelper _webHelper;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Copied from the injected settings in the constructor, so a showDebugInfo change saved by
        /// the POST action only affects Debug once a new controller instance is built for a later
        /// request.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _zendaTraLogger;

        #endregion

        #region Ctor

        public PDFInvoiceSettingsController (
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IPdfService pdfService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            INopFileProvider fileProvider,
            PDFInvoiceSettings pdfInvoiceSettings,
            IWebHelper webHelper,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendaTraLogger)
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _pdfService = pdfService;
            _notificationService = notificationService;
            _localizationService = localizationService;
            _storeContext = storeContext;
            _fileProvider = fileProvider;
            _webHelper = webHelper;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = pdfInvoiceSettings.showDebugInfo;
            _zendaTraLogger = zendaTraLogger;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Writes to the plugin logger only when debug info is enabled and a logger was injected;
        /// otherwise the message is dropped silently.
        /// </summary>
        private async Task Debug(String message)
        {

            if (_showDebugInfo)
            {
                if (_zendaTraLogger != null)
                    await _zendaTraLogger.LogMessageAsync(message);
            }
        }

        private String GetViewPath(string viewName)
        {
            //Return the path of the view in the plugin
            return "~/Plugins/MelveVo.PDFInvoice/Views/" + viewName + ".cshtml";
        }
        private void AddErrNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }
        private void AddSuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }
        /// <summary>
        /// Adds up to two error notifications: one for any licence message, and one when the
        /// registered IPdfService is some other implementation, which means the plugin's PDF
        /// generation is not the active one.
        /// </summary>
        private async Task CheckPDFService()
        {
            var licenseMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
            {
                AddErrNotification(licenseMessage);
            }
            if (_pdfService is not Services.PdfInfoiceService)
            {
                // The localized text receives the interface name as {0} and the actual registered
                // type name as {1}.
                AddErrNotification(string.Format(await _localizationService.GetResourceAsync("Admin.PDFInvoice.Configuration.WrongPdfService"), "IPdfService", _pdfService.GetType().Name));
            }
        }
        private async Task CheckOSSpecific() {
            // The warning is not persisted, so it shows only on the view being rendered now; this
            // method runs on every Configure render, so the warning never accumulates.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                _notificationService.WarningNotification(String.Format(await _localizationService.GetResourceAsync("Admin.PDFInvoice.Configuration.Linux"), nameof(MelveVo.Plugin.Misc.PDFInvoice.Models.ConfigureModel.HeaderTableData_TdWidth)), false);
            }
        }
        #endregion

        #region Methods

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            // Runs before any GetResourceAsync call below, so the resource texts used for this
            // page are in place when looked up.
            await InstallLocaleResources.UpdateAsync();
            // The plain check, unlike the DownloadLibraries call with true; only the error text is
            // reported here.
            var (wkError, wkRequiresRestart) = await WkHtmlLibraryExtentions.CheckDllLibrrayFileAsync();
            if (!string.IsNullOrWhiteSpace(wkError))
            {
                AddErrNotification(string.Format("WkHtml to PDF library. {0}", wkError));
            }
            var tinyMCEError = await TinyMCELibraryExtentions.CheckTinyMCELibraryAsync();
            if (!string.IsNullOrWhiteSpace(tinyMCEError))
            {
                AddErrNotification(string.Format("TinyMCE library. {0}", tinyMCEError));
            }
            // A scope of 0 means all stores; a positive value is a store id whose overrides must
            // be reflected in the override checkboxes.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var pdfInvoiceSettings = await _settingService.LoadSettingAsync<PDFInvoiceSettings>(storeScope);
            var model = pdfInvoiceSettings.ToSettingsModel<MelveVo.Plugin.Misc.PDFInvoice.Models.ConfigureModel>();
            model.ActiveStoreScopeConfiguration = storeScope;
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            if (storeScope > 0)
            {
                // Each flag is true only when a store-specific value exists for that setting, e.g.
                // scope 2 with its own Enabled row ticks Enabled_OverrideForStore.
                model.Enabled_OverrideForStore =  await _settingService.SettingExistsAsync(pdfInvoiceSettings, x => x.Enabled, storeScope);
                model.LogoPictureId_OverrideForStore = await _settingService.SettingExistsAsync(pdfInvoiceSettings, x => x.LogoPictureId, storeScope);
            }
            await CheckPDFService();
            await CheckOSSpecific();
            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            // Falls back to the GET action, which rebuilds the model from stored settings, so the
            // page shows saved values rather than the rejected input.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var pdfInvoiceSettings =  await _settingService.LoadSettingAsync<PDFInvoiceSettings>(storeScope);
            // Merges the posted values into the loaded settings object, so the saves below read
            // the new values from it.
            pdfInvoiceSettings = model.ToSettings(pdfInvoiceSettings);

            // Saved with store id 0, so debug mode and serial number stay global whatever scope is
            // active; clearCache false defers cache clearing to one call after all saves.
            await _settingService.SaveSettingAsync(pdfInvoiceSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(pdfInvoiceSettings, x => x.SerialNumber, 0, false);
           
            // With a store scope and the override box ticked, the value is stored for that store.
            // Otherwise the store-specific row is removed and the value falls back to the
            // all-stores setting.
            await _settingService.SaveSettingOverridablePerStoreAsync(pdfInvoiceSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(pdfInvoiceSettings, x => x.LogoPictureId, model.LogoPictureId_OverrideForStore, storeScope, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();
            // Cache clearing happens before Configure is called again, so the re-rendered page
            // reads the newly saved values instead of cached ones.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _testDataPlugin.RefreshRegisterAsync();
            AddSuccessNotification( await _localizationService.GetResourceAsync("Admin.Configuration.Updated"));
            // Renders the page directly rather than redirecting; the persisted success message
            // still reaches the user through the notification store.
            return await Configure();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            _zendaTraLogger.ClearLogFile();
            // Redirects back to the settings page.
            return RedirectToAction("Configure", "PDFInvoiceSettings", new { area = "Admin" });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            var bytes = await _zendaTraLogger.ReadAllBytesAsync();
            // A null result means there is nothing to send, so the user is returned to the
            // settings page without a download or message.
            if (bytes != null) {
                // The download is named after the log file's own file name, taken from its path.
                return File(bytes, "text/plain", _fileProvider.GetFileName(_zendaTraLogger.GetLogFilePath()));
            }
            return RedirectToAction("Configure", "PDFInvoiceSettings", new { area = "Admin" });
        }
       

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> DownloadLibraries()
        {
            // Passing true requests the download variant of each library check; errors from both
            // are reported independently.
            var (wkError, wkRequiresRestart) = await WkHtmlLibraryExtentions.CheckDllLibrrayFileAsync(true);
            if (!string.IsNullOrWhiteSpace(wkError))
            {
                AddErrNotification(string.Format("WkHtml to PDF library. {0}", wkError));
            }
            var tinyMCEError = await TinyMCELibraryExtentions.CheckTinyMCELibraryAsync(true);
            if (!string.IsNullOrWhiteSpace(tinyMCEError))
            {
                AddErrNotification(string.Format("TinyMCE library. {0}", tinyMCEError));
            }
   
            
            // A restart takes priority: the success message is persisted first, then the app
            // domain restart is requested, so the message can be shown after reload.
            if (wkRequiresRestart)
            {
                var message = await _localizationService.GetResourceAsync("Admin.PDFInvoice.Configuration.LibraryDownloadedSuccessfully");
                AddSuccessNotification(message);
                _webHelper.RestartAppDomain();
            }
            else if (string.IsNullOrWhiteSpace(wkError) && string.IsNullOrWhiteSpace(tinyMCEError))
            {
                // Reached only when no restart is needed and neither check returned an error.
                var message = await _localizationService.GetResourceAsync("Admin.PDFInvoice.Configuration.OldLibraryDownloadedSuccessfully");
                AddSuccessNotification(message);
            }
            return RedirectToAction("Configure", "PDFInvoiceSettings", new { area = "Admin" });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {

            // When renewal fails, diagnostic text goes to the log (only in debug mode), and each
            // collected error becomes its own persisted notification. Failure without recorded
            // errors produces no message at all.
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                await Debug(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var item in _testDataPlugin.GetErrors())
                    {
                        AddErrNotification(item, true);
                    }
                } 

            }
            else
            {
                AddSuccessNotification("Trial period has been renewed", true);
            }
                

            return RedirectToAction("Configure", "PDFInvoiceSettings", new { area = "Admin" });

        }
        #endregion
    }
    
}
