/*
 * Holds the plug-in's English locale resources (every key the plug-in code and its views ask for)
 * and adds, updates or removes them through the host's localization service.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Installs, updates and removes the plug-in's locale resources.
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// The plug-in's resources: key and English text. A "{0}" or "{1}" is filled in by the caller with string.Format.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        //menu and settings
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Title"] = "PDF invoice",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Templates"] = "Templates",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Config"] = "Configuration",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Logos"] = "Logos",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Menu.Logs"] = "Logs",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Enabled"] = "Enabled",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.LogoPicture"] = "Logo picture ID",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.showDebugInfo"] = "Write debug information to the log file",

        //configure page
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.Title"] = "PDF invoice settings",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.OverrideForStore"] = "Override for this store",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.LicenseStatus"] = "Licence status",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.TrialPeriodEnd"] = "Trial period ends",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.Maintenance"] = "Maintenance",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.ExtendTrial"] = "Extend trial period",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.DownloadLibraries"] = "Download libraries",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.ClearLogFile"] = "Clear log file",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.GetLogFile"] = "Download log file",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.Templates"] = "PDF templates",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Configure.Fonts"] = "Fonts",
        ["Admin.PDFInvoice.Configuration.WrongPdfService"] = "The registered {0} is {1}, not the PDF invoice plug-in's service. Invoices and packing slips are not printed from the templates.",
        ["Admin.PDFInvoice.Configuration.Linux"] = "On Linux the PDFs are rendered by the wkhtmltopdf command; the setting {0} is not used there.",
        ["Admin.PDFInvoice.Configuration.LibraryDownloadedSuccessfully"] = "The libraries have been downloaded. The application restarts to load them.",
        ["Admin.PDFInvoice.Configuration.OldLibraryDownloadedSuccessfully"] = "The libraries have been downloaded.",

        //licence
        ["Plugins.MelveVo.PDFInvoice.License.Unregistered"] = "Unregistered version. Enter a valid serial number on the PDF invoice configuration page.",
        ["Plugins.MelveVo.PDFInvoice.License.Expired"] = "The licence has expired.",
        ["Plugins.MelveVo.PDFInvoice.License.BadProof"] = "The licence could not be verified.",
        ["Plugins.MelveVo.PDFInvoice.License.BadSerialNumber"] = "The serial number is not valid.",
        ["Plugins.MelveVo.PDFInvoice.License.Development"] = "Development licence: not for use in a live shop.",
        ["Plugins.MelveVo.PDFInvoice.License.ContactToSupport"] = "There is a problem with the licence. Please contact support.",
        ["Plugins.MelveVo.PDFInvoice.License.TrialExpired"] = "The trial period has expired.",

        //common buttons
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Common.Save"] = "Save",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Common.SaveContinue"] = "Save and continue edit",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Common.Delete"] = "Delete",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.Common.Edit"] = "Edit",

        //template type
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.TemplateType.Invoice"] = "Invoice",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.TemplateType.PackingSlip"] = "Packing slip",

        //template list
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Title"] = "PDF templates",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.TemplateType"] = "Template type",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Stores"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Languages"] = "Language",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Search"] = "Search",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.CreateInvoice"] = "Add an invoice template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.CreatePackingSlip"] = "Add a packing slip template",

        //template fields
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.TemplateType"] = "Template type",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Language"] = "Language",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Name"] = "Name",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Name.Required"] = "Please provide a name.",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.DateFormat"] = "Date format",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat"] = "Phone number format",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Published"] = "Published",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.HtmlTemplate"] = "HTML template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AdminComment"] = "Admin comment",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AclCustomerRoles"] = "Limited to customer roles",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedTokens"] = "Allowed tokens",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedOrderSummaryTokens"] = "Allowed order summary tokens",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedOrderItemTokens"] = "Allowed product row and order note tokens",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.PreconfiguredTemplate"] = "Preconfigured template",
        ["Plugins.FN.PDFInvoice.PDFTemplate.Fields.AllowedTokens.Table"] = "Product rows: put the product tokens into one table row; that row is repeated for every product of the order (or shipment).",
        ["Plugins.FN.PDFInvoice.PDFTemplate.Fields.DateFormat.None"] = "Default",
        ["Plugins.FN.PDFInvoice.PDFTemplate.Fields.DateFormat.Custom"] = "Custom format",
        ["Plugins.FN.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat.None"] = "Unformatted",
        ["Plugins.FN.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat.Custom"] = "Custom format",

        //template pages
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.AddNew"] = "Add a new PDF template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.EditDetails"] = "Edit PDF template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.BackToList"] = "back to the template list",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.LoadTemplate"] = "Load template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Tools"] = "Tools",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.PreviewHTML"] = "Preview HTML",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.PreviewPDF"] = "Preview PDF",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Export"] = "Export",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Import"] = "Import",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.DeleteConfirm"] = "Delete this template?",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.SaveAsTemplate"] = "Save as preconfigured template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.SaveAsTemplate.Name"] = "Template name",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.SaveAsTemplate.Overwrite"] = "Overwrite if it exists",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.DeletePreconfiguredTemplate"] = "Delete preconfigured template",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.LogoPreview"] = "Preview the %logo% token",

        //template controller messages
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.PdfServiceImplementationError"] = "The PDF service{0} in use is {1}, not the PDF invoice plug-in's service. Invoices and packing slips are not printed from the templates.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.Created"] = "The PDF template has been added.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.Edited"] = "The PDF template has been updated.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.Deleted"] = "The PDF template has been deleted.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.EmbeddedTemplateLoaded"] = "The preconfigured template has been loaded.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.NoEmbeddedTemplate"] = "The preconfigured template was not found.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ExportTemplateNotFound"] = "The template to export was not found.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ExportTemplateError"] = "The template could not be exported: {0}",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNotfound"] = "The template or the file was not found, or the file is empty.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile"] = "The template could not be imported: {0}",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateExceedsMaxSize"] = "The file is larger than 5 MB.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateInvalidExtension"] = "Only .html files can be imported.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateSuccess"] = "The template has been imported.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateNotfound"] = "The template was not found.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateNameEmpty"] = "Please enter a valid template name.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateExists"] = "A preconfigured template with this name already exists. Tick 'Overwrite if it exists' to replace it.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateOverwritten"] = "The preconfigured template has been overwritten.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateSuccess"] = "The template has been saved as a preconfigured template.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateError"] = "The preconfigured template could not be saved: {0}",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateNameEmpty"] = "Please choose a preconfigured template.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteDefaultTemplateBlocked"] = "The default templates (Simple, Full, Small) cannot be deleted.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateInvalidChars"] = "The template name contains invalid characters.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateNotfound"] = "The preconfigured template was not found.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteLastTemplateBlocked"] = "The last preconfigured template cannot be deleted.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateSuccess"] = "The preconfigured template has been deleted.",
        ["Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateError"] = "The preconfigured template could not be deleted: {0}",

        //activity log
        ["Admin.ZENDATRA.PDFInvoice.ActivityLog.AddNewPDFTemplate"] = "Added a new PDF template ('{0}')",
        ["Admin.ZENDATRA.PDFInvoice.ActivityLog.EditPDFTemplate"] = "Edited a PDF template ('{0}')",
        ["Admin.ZENDATRA.PDFInvoice.ActivityLog.DeletePDFTemplate"] = "Deleted a PDF template ('{0}')",
        ["Admin.ZENDATRA.PDFInvoice.ActivityLog.ImportPDFTemplate"] = "Imported the file '{1}' into the PDF template '{0}'",

        //fonts
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontName"] = "Font name",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontFamily"] = "Font family",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FileName"] = "File name",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontWeight"] = "Font weight",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontStyle"] = "Font style",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FileSize"] = "File size",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.IsActive"] = "Active",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.UploadedOn"] = "Uploaded on (UTC)",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.Title"] = "Fonts",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.Limits"] = "Limits",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.MaxFontSizeMB"] = "Maximum file size (MB)",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.MaxFontsPerStore"] = "Maximum fonts per store",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.CurrentFontCount"] = "Fonts uploaded",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.AllowedExtensions"] = "Allowed file types",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.Upload"] = "Upload font",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.CustomFonts"] = "Custom fonts",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.SystemFonts"] = "System fonts",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.TinyMCEFontDeclaration"] = "Editor font declaration",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.SwitchOn"] = "Switch on",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.SwitchOff"] = "Switch off",
        ["Admin.MelveVo.Plugin.Misc.PDFInvoice.FontManagement.DeleteConfirm"] = "Delete this font?",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.UploadFailed"] = "Please choose a font file.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.InvalidFileType"] = "Only .ttf, .otf, .woff and .woff2 files are allowed.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.FileTooLarge"] = "The font file is larger than 5 MB.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.MaxFontsReached"] = "This store already has the maximum of {0} fonts.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.InvalidFontFile"] = "The file is not a valid font file.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.TtfSaveNote"] = "The font has been uploaded. Note: the PDF renderer may not support WOFF2 fonts; upload a TTF version if the font does not show in the PDFs.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.UploadSuccess"] = "The font has been uploaded.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.UploadError"] = "The font could not be uploaded.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.NotFound"] = "The font was not found.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.DeleteSuccess"] = "The font has been deleted.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.DeleteError"] = "The font could not be deleted.",
        ["Plugins.MelveVo.PDFInvoice.FontManagement.ToggleError"] = "The font could not be switched on or off.",
    };

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the host's localization service.
    /// </summary>
    private static ILocalizationService GetLocalizationService()
    {
        return EngineContext.Current.Resolve<ILocalizationService>();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Adds the plug-in's locale resources.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static Task InstallAsync()
    {
        return GetLocalizationService().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Adds the plug-in's locale resources that are missing and updates the texts of the others.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static Task UpdateAsync()
    {
        return GetLocalizationService().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Removes the locale resources that <see cref="InstallAsync"/> added.
    /// </summary>
    /// <param name="pluginName">System name of the plug-in being uninstalled</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static Task UnInstallAsync(string pluginName)
    {
        return GetLocalizationService().DeleteLocaleResourcesAsync(_resources.Keys.ToList());
    }

    #endregion
}
