/*
 * Serves the admin page and AJAX endpoints that list, upload, delete and enable or disable custom
 * fonts for the store scope currently active in the admin. Manage builds a view model from the
 * fonts stored for that scope plus a fixed list of system fonts. UploadFont runs a chain of checks
 * (presence, extension, size, per-store count, file signature). It then writes the file under the
 * plugin's fonts folder, stores a Base64 copy in a CustomFont record and, for a specific store,
 * maps the record to that store. DeleteFont and ToggleFontStatus look a font up by id. Every
 * endpoint except Manage catches exceptions and answers with JSON carrying a success flag and a
 * localized message.
 */
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core;
using Nop.Core.Infrastructure;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using System;

namespace MelveVo.Plugin.Misc.PDFInvoice.Controllers
{
    public class FontManagementController : BaseAdminController
    {
        #region Fields
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly Nop.Core.Infrastructure.INopFileProvider _fileProvider;
        private readonly ICustomFontService _customFontService;
        /// <summary>
        /// Read only for its showDebugInfo flag, which gates all logging in LogAsync.
        /// </summary>
        private readonly PDFInvoiceSettings _pdfInvoiceSettings;
        /// <summary>
        /// Used only through LogAsync, and only when debug output is switched on in the settings.
        /// </summary>
        private readonly ZENDATRALogger _logger;
        #endregion

        #region Ctor

        public FontManagementController(
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            Nop.Core.Infrastructure.INopFileProvider fileProvider,
            ICustomFontService customFontService,
            PDFInvoiceSettings pdfInvoiceSettings,
            ZENDATRALogger fnsLogger)
        {
            _notificationService = notificationService;
            _localizationService = localizationService;
            _storeContext = storeContext;
            _fileProvider = fileProvider;
            _customFontService = customFontService;
            this._pdfInvoiceSettings = pdfInvoiceSettings;
            this._logger = fnsLogger;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Writes only when showDebugInfo is on and a logger was injected; otherwise the message is
        /// dropped, so the catch blocks below record nothing unless debugging is enabled.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (this._pdfInvoiceSettings.showDebugInfo && this._logger is not null)
                await this._logger.LogMessageAsync(message);
        }

        /// <summary>
        /// No separator is added, so PluginDefaults.Views must already end with one; for example,
        /// "FontManagement" gives Views followed by "FontManagement.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return PluginDefaults.Views + viewName + ".cshtml";
        }

        /// <summary>
        /// Fills the model in place. Custom fonts come from the service for storeId, while the
        /// system font list is fixed and the same for every store.
        /// </summary>
        private async Task BuildFontModelAsync(FontManagementModel model, int storeId)
        {
            var fonts = await _customFontService.GetAllFontsAsync(storeId);
            model.CustomFonts = fonts.Select(PrepareFontModel).ToList();
            
            // Add system fonts
            model.SystemFonts = new List<SystemFontModel>
            {
                new SystemFontModel { FontName = "Arial", FontFamily = "Arial, sans-serif", TinyMCEFormat = "Arial=Arial,Helvetica,sans-serif" },
                new SystemFontModel { FontName = "Helvetica", FontFamily = "Helvetica, Arial, sans-serif", TinyMCEFormat = "Helvetica=Helvetica;Arial=Arial,sans-serif" },
                new SystemFontModel { FontName = "Times New Roman", FontFamily = "'Times New Roman', Times, serif", TinyMCEFormat = "Times New Roman='Times New Roman',Times,serif" },
                new SystemFontModel { FontName = "Courier New", FontFamily = "'Courier New', Courier, monospace", TinyMCEFormat = "Courier New='Courier New',Courier,monospace" },
                new SystemFontModel { FontName = "Verdana", FontFamily = "Verdana, Geneva, sans-serif", TinyMCEFormat = "Verdana=Verdana,Geneva,sans-serif" },
                new SystemFontModel { FontName = "Georgia", FontFamily = "Georgia, serif", TinyMCEFormat = "Georgia=Georgia,serif" }
            };
            
            // These limits repeat the literals UploadFont enforces (5 MB, 20 fonts, the same four
            // extensions), so change both places together or the page will show limits the upload
            // does not apply.
            model.MaxFontSizeMB = 5;
            model.MaxFontsPerStore = 20;
            // Counted from the same list shown above, so it matches what GetAllFontsAsync returned
            // for this scope.
            model.CurrentFontCount = fonts.Count;
            model.AllowedExtensions = ".ttf, .otf, .woff, .woff2";
        }

        /// <summary>
        /// Maps an entity to its view model. TinyMCEFontDeclaration uses the Name=family form: a
        /// font named RobotoBold with family "RobotoBold, sans-serif" gives "RobotoBold=RobotoBold,
        /// sans-serif".
        /// </summary>
        private CustomFontModel PrepareFontModel(CustomFont font)
        {
            return new CustomFontModel
            {
                Id = font.Id,
                FontName = font.FontName,
                FontFamily = font.FontFamily,
                FileName = font.FileName,
                FontWeight = font.FontWeight,
                FontStyle = font.FontStyle,
                FileSizeFormatted = FormatFileSize(font.FileSize),
                IsActive = font.IsActive,
                UploadedOnUtc = font.UploadedOnUtc,
                TinyMCEFontDeclaration = $"{font.FontName}={font.FontFamily}"
            };
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches MB, then prints up to
        /// two decimals. For example, 500 gives "500 B", 1536 gives "1.5 KB" and 5242880 gives "5
        /// MB". Larger values stay in MB, so 2147483647 gives "2048 MB".
        /// </summary>
        private string FormatFileSize(int bytes)
        {
            string[] sizes = { "B", "KB", "MB" };
            double len = bytes;
            int order = 0;
            
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Compares only the first four bytes against four fixed signatures. Null input or anything
        /// shorter than four bytes fails, the rest of the content is not examined, and the matching
        /// signature is not required to agree with the extension checked in UploadFont.
        /// </summary>
        private bool ValidateFontFile(byte[] fileBytes)
        {
            if (fileBytes == null || fileBytes.Length < 4)
                return false;

            // TTF/OTF/WOFF/WOFF2 magic bytes
            bool isTTF = fileBytes[0] == 0x00 && fileBytes[1] == 0x01 && fileBytes[2] == 0x00 && fileBytes[3] == 0x00;
            bool isOTF = fileBytes[0] == 0x4F && fileBytes[1] == 0x54 && fileBytes[2] == 0x54 && fileBytes[3] == 0x4F;
            bool isWOFF = fileBytes[0] == 0x77 && fileBytes[1] == 0x4F && fileBytes[2] == 0x46 && fileBytes[3] == 0x46;
            bool isWOFF2 = fileBytes[0] == 0x77 && fileBytes[1] == 0x4F && fileBytes[2] == 0x46 && fileBytes[3] == 0x32;

            return isTTF || isOTF || isWOFF || isWOFF2;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Uses the active store scope, so the list shows the fonts for whichever store the admin
        /// is currently configuring.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Manage()
        {
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var model = new FontManagementModel();
            await BuildFontModelAsync(model, storeId);
            return View(GetViewPath("FontManagement"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> UploadFont(IFormFile fontFile)
        {
            // Each validation failure returns the same JSON shape as success, with success set to
            // false and a localized message, rather than throwing.
            try
            {
                if (fontFile == null || fontFile.Length == 0)
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.UploadFailed");
                    return Json(new { success = false, message = errorMessage });
                }

                // Validate file extension
                var allowedExtensions = new[] { ".ttf", ".otf", ".woff", ".woff2" };
                // Lower-casing lets ".TTF" match. A name without an extension yields an empty
                // string and is rejected.
                var extension = Path.GetExtension(fontFile.FileName).ToLowerInvariant();
                
                if (!allowedExtensions.Contains(extension))
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.InvalidFileType");
                    return Json(new { success = false, message = errorMessage });
                }

                // Validate file size (5 MB limit)
                const long maxFileSize = 5 * 1024 * 1024; // 5 MB
                // Checked before reading, so oversize files are never buffered; it also keeps the
                // int casts below within range.
                if (fontFile.Length > maxFileSize)
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.FileTooLarge");
                    return Json(new { success = false, message = errorMessage });
                }

                // Check if store already has maximum fonts (20)
                var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                // The limit triggers at 20: with 19 fonts the upload proceeds and brings the count
                // to 20, and the next one is rejected. The localized message's placeholder
                // receives 20 through string.Format.
                var currentFontCount = await _customFontService.GetFontCountByStoreAsync(storeId);
                if (currentFontCount >= 20)
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.MaxFontsReached");
                    return Json(new { success = false, message = string.Format(errorMessage, 20) });
                }

                // Read file bytes
                var invalidChars = Path.GetInvalidFileNameChars();
                // Removes every character invalid in a file name on the server's platform, then
                // trailing dots. Client path separators vanish as well, so "fonts/Open Sans.ttf"
                // becomes "fontsOpen Sans.ttf". This name becomes both the disk file name and the
                // stored FileName that DeleteFont uses to find the file.
                var sanitizedName = string.Join(string.Empty, fontFile.FileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
                byte[] fontBytes;
                using (var stream = fontFile.OpenReadStream())
                {
                    // Pre-sizing the buffer to the upload length avoids regrowth while copying;
                    // the cast is in range because of the size check above.
                    using (var ms = new MemoryStream((int)fontFile.Length))
                    {
                        await stream.CopyToAsync(ms);
                        fontBytes = ms.ToArray();
                    }
                }

                // Validate font file
                if (!ValidateFontFile(fontBytes))
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.InvalidFontFile");
                    return Json(new { success = false, message = errorMessage });
                }

                // Save font file to server
                var fontsFolder = _fileProvider.MapPath(PluginDefaults.Folder + "Styles/Fonts");
                // The folder is created on the first upload; DeleteFont only checks for the file
                // and never creates the folder.
                if (!_fileProvider.DirectoryExists(fontsFolder))
                {
                    _fileProvider.CreateDirectory(fontsFolder);
                }

                // The bytes reach disk before the database record exists, and the path is built
                // from the sanitized name.
                var filePath = _fileProvider.Combine(fontsFolder, sanitizedName);
                await _fileProvider.WriteAllBytesAsync(filePath, fontBytes);

                // Convert to Base64
                var base64 = Convert.ToBase64String(fontBytes);

                // Extract font name (remove extension)
                var fontName = Regex.Replace(Path.GetFileNameWithoutExtension(sanitizedName), @"[^a-zA-Z0-9\s\-]", "").Trim();
                // The regex keeps only ASCII letters, digits, whitespace and hyphens, so
                // "Roboto_Bold.ttf" gives "RobotoBold". A name with none of those, such as
                // "___.ttf", falls back to "CustomFont".
                if (string.IsNullOrEmpty(fontName))
                {
                    fontName = "CustomFont";
                }

                // Create database record
                var customFont = new CustomFont
                {
                    FontName = fontName,
                    FontFamily = fontName + ", sans-serif",
                    FileName = sanitizedName,
                    Base64Content = base64,
                    FontWeight = "normal",
                    FontStyle = "normal",
                    FileSize = (int)fontFile.Length,
                    IsActive = true,
                    UploadedOnUtc = DateTime.UtcNow,
                    LimitedToStores = storeId > 0
                };

                // The record holds the full file as Base64 alongside the disk copy written above,
                // and it is inserted before any store mapping because the mapping refers to the
                // inserted entity.
                await _customFontService.InsertCustomFontAsync(customFont);

                // When the scope is 0, LimitedToStores is false and no mapping is added; for a
                // specific store, one mapping ties the font to it. The mapping service is resolved
                // from the engine rather than injected through the constructor.
                if (storeId > 0)
                {
                    var storeMappingService = EngineContext.Current.Resolve<Nop.Services.Stores.IStoreMappingService>();
                    await storeMappingService.InsertStoreMappingAsync(customFont, storeId);
                }

                // Show TTF save note if applicable
                if (extension == ".woff2")
                {
                    // WOFF2 uploads still succeed but return the TtfSaveNote text in place of the
                    // usual success message.
                    var noteMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.TtfSaveNote");
                    return Json(new { success = true, message = noteMessage });
                }

                var successMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.UploadSuccess");
                return Json(new { success = true, message = successMessage });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and only when debug info is on; the client
                // always receives the generic localized UploadError text.
                await this.LogAsync("Error uploading font : " + ex.Message);
                var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.UploadError");
                return Json(new { success = false, message = errorMessage });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> DeleteFont(int fontId)
        {
            try
            {
                // An unknown id returns the NotFound message and touches nothing on disk or in the
                // database.
                var font = await _customFontService.GetCustomFontByIdAsync(fontId);
                if (font == null)
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.NotFound");
                    return Json(new { success = false, message = errorMessage });
                }

                // Delete physical file
                var fontsFolder = _fileProvider.MapPath(PluginDefaults.Folder + "Styles/Fonts");
                // The path is rebuilt from the stored FileName under the same folder UploadFont
                // wrote to, so both must keep using the same folder expression.
                var filePath = _fileProvider.Combine(fontsFolder, font.FileName);
                
                // A missing file is not treated as an error, and the record is deleted either way.
                if (_fileProvider.FileExists(filePath))
                {
                    _fileProvider.DeleteFile(filePath);
                }

                // Delete database record
                await _customFontService.DeleteCustomFontAsync(font);

                var successMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.DeleteSuccess");
                return Json(new { success = true, message = successMessage });
            }
            catch (Exception ex)
            {
                await this.LogAsync("Error deleting font : " + ex.Message);
                var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.DeleteError");
                return Json(new { success = false, message = errorMessage });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ToggleFontStatus(int fontId)
        {
            try
            {
                // Same lookup and NotFound response as DeleteFont.
                var font = await _customFontService.GetCustomFontByIdAsync(fontId);
                if (font == null)
                {
                    var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.NotFound");
                    return Json(new { success = false, message = errorMessage });
                }

                // Flips the flag and returns the new state, so the client can update its display
                // without reloading the list.
                font.IsActive = !font.IsActive;
                await _customFontService.UpdateCustomFontAsync(font);
                return Json(new { success = true, isActive = font.IsActive });
            }
            catch (Exception ex)
            {
                // As in the other handlers, logging depends on showDebugInfo and the client gets
                // only the localized ToggleError text.
                await this.LogAsync("Error toggling font status : " + ex.Message);
                var errorMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PDFInvoice.FontManagement.ToggleError");
                return Json(new { success = false, message = errorMessage });
            }
        }

        #endregion
    }
}
