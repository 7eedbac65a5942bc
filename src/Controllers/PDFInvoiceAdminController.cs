/*
 * Serves the admin pages for PDF document templates: listing, creating, editing, deleting,
 * importing, exporting, and previewing them as HTML or PDF against a real order. Create and Edit
 * posts validate the HTML structure, sanitize it, apply body attributes, save the entity,
 * reconcile customer-role ACL records, save again, log activity, then redirect. Preconfigured
 * templates are .html files in one plugin folder: GetEmbeddedTemplate reads them by a name checked
 * for path characters, SaveAsTemplate writes them, and DeletePreconfiguredTemplate removes them
 * while keeping a protected set and at least one file. GET pages run dependency and licence checks
 * that only raise error notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Xhtml;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using MelveVo.Plugin.Misc.PDFInvoice.Extentions;
using MelveVo.Plugin.Misc.PDFInvoice.Factories;
using MelveVo.Plugin.Misc.PDFInvoice.Helpers;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Shipping;

using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

using Microsoft.AspNetCore.Html;
using System.Web;

namespace MelveVo.Plugin.Misc.PDFInvoice.Controllers;

/// <summary>
/// Every public action here carries the manage-settings permission check, and most responses are a
/// redirect, a view, or a JSON object with success and message fields for script callers.
/// </summary>
public class PDFInvoiceAdminController : BaseAdminController
{
    //Fields
    private readonly IPDFTemplateFactory _PDFTemplateFactory;
    private readonly IPDFTemplateService _PDFTemplateService;
    private readonly IOrderService _orderService;
    private readonly IShipmentService _shipmentService;
    /// <summary>
    /// Used only to compare the registered implementation against the plugin's own service type;
    /// rendering for previews goes through the concrete service field below.
    /// </summary>
    private readonly IPdfService _pdfService;
    /// <summary>
    /// Injected as the concrete type, so previews call its template-aware HTML and PDF methods
    /// whichever IPdfService is registered.
    /// </summary>
    private readonly PdfInfoiceService _pdfInfoiceService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ICustomerService _customerService;
    private readonly IAclService _aclService;
    private readonly ICustomerActivityService _customerActivityService;
    private readonly IWorkContext _workContext;
    private readonly INopFileProvider _fileProvider;
    /// <summary>
    /// Only showDebugInfo is read from this instance; the token preview loads settings per store
    /// through the setting service instead.
    /// </summary>
    private readonly PDFInvoiceSettings _PDFInvoiceSettings;
    private readonly IPictureService _pictureService;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Only used to fetch the licence status message shown on the GET pages.
    /// </summary>
    private readonly TestDataPlugin _plugin;
    /// <summary>
    /// Snapshot of the debug setting taken in the constructor, so a change to the setting only
    /// affects controller instances created afterwards.
    /// </summary>
    private bool _isEnableLogging;
    /// <summary>
    /// May be null; LogAction checks for that before writing.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;

    //Ctor
    public PDFInvoiceAdminController(IPDFTemplateFactory pdfTemplateFactory,
        IPDFTemplateService pdfTemplateService,
        IOrderService orderService,
        IShipmentService shipmentService,
        IPdfService pdfService,
        PdfInfoiceService pdfInfoiceService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ICustomerService customerService,
        IAclService aclService,
        ICustomerActivityService customerActivityService,
        IWorkContext workContext,
        INopFileProvider fileProvider,
        PDFInvoiceSettings pdfInvoiceSettings,
        IPictureService pictureService,
        ISettingService settingService,
        TestDataPlugin plugin,
        ZENDATRALogger zendatraLogger)
    {
        _PDFTemplateFactory = pdfTemplateFactory;
        _PDFTemplateService = pdfTemplateService;
        _orderService = orderService;
        _shipmentService = shipmentService;
        _pdfService = pdfService;
        _pdfInfoiceService = pdfInfoiceService;
        _notificationService = notificationService;
        _localizationService = localizationService;
        _customerActivityService = customerActivityService;
        _customerService = customerService;
        _aclService = aclService;
        _workContext = workContext;
        _fileProvider = fileProvider;
        _PDFInvoiceSettings = pdfInvoiceSettings;
        _pictureService = pictureService;
        _settingService = settingService;
        _plugin = plugin;
        // The flag is read once here and not re-read from settings during the request.
        _isEnableLogging = _PDFInvoiceSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
 }

    /// <summary>
    /// Does nothing unless debug logging is on and a logger was injected, so preview actions can
    /// call it unconditionally.
    /// </summary>
    private async Task LogAction(string message)
    {
        if (_isEnableLogging && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }
    /// <summary>
    /// Defaults to persisting the message because most actions finish with a redirect, and a
    /// non-persisted message would be lost before the next page renders.
    /// </summary>
    private void SuccessNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.SuccessNotification(message, persistForTheNextRequest);
    }
    private void ErrorNotification(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.ErrorNotification(message, persistForTheNextRequest);
    }

    /// <summary>
    /// Makes the template's ACL records match the selected role ids. For each role, including
    /// hidden ones, a missing record is inserted for selected roles and an existing record is
    /// deleted for unselected roles. Roles not returned by the role query are left alone. Example:
    /// roles {1,2,3}, existing record for 2, selected {1,2}: a record is inserted for 1, kept for
    /// 2, and nothing happens for 3. The template must already have an Id, and the SubjectToAcl
    /// change is only stored by a later update call.
    /// </summary>
    private async Task SaveAcl(PDFTemplate pdfTemplate, PDFTemplateModel model)
    {
        // An empty selection turns ACL off for the template, and the loop below then removes every
        // record it holds.
        pdfTemplate.SubjectToAcl = model.SelectedCustomerRoleIds.Any();
        var existingAclRecords = await _aclService.GetAclRecordsAsync(pdfTemplate);
        var allCustomerRoles = await _customerService.GetAllCustomerRolesAsync(true);
        foreach (var customerRole in allCustomerRoles)
        {
            if (model.SelectedCustomerRoleIds.Contains(customerRole.Id))
            {
                //new role
                if (existingAclRecords.Count(acl => acl.CustomerRoleId == customerRole.Id) == 0)
                    await _aclService.InsertAclRecordAsync(pdfTemplate, customerRole.Id);
            }
            else
            {
                //remove role
                var aclRecordToDelete = existingAclRecords.FirstOrDefault(acl => acl.CustomerRoleId == customerRole.Id);
                if (aclRecordToDelete != null)
                    await _aclService.DeleteAclRecordAsync(aclRecordToDelete);
            }
        }
    }

    /// <summary>
    /// Returns the text of a preconfigured .html file, or an empty string when the name is
    /// rejected, the file is missing, or reading fails. Callers treat all three cases the same way.
    /// </summary>
    private async Task<string> GetEmbeddedTemplate(string preconfiguredTemplate)
    {
        string templateHtml = "";

        // Blank names, names containing "..", invalid file-name characters, or either slash are
        // rejected before any path is built. This keeps the lookup inside the
        // PreConfiguredTemplates folder. For example, "Simple" maps to Simple.html there, while
        // "../x" returns an empty string.
        if (string.IsNullOrWhiteSpace(preconfiguredTemplate) ||
            preconfiguredTemplate.Contains("..") ||
            preconfiguredTemplate.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            preconfiguredTemplate.IndexOfAny(new[] { '/', '\\' }) >= 0)
        {
            return templateHtml;
        }

        // Callers pass a bare name; the folder and the .html extension are added here.
        var templatePath = _fileProvider.MapPath($"{PluginDefaults.Folder}/Admin/PreConfiguredTemplates/{preconfiguredTemplate}.html");

        try
        {
            if (_fileProvider.FileExists(templatePath))
            {
                // Read as UTF-8, which matches the encoding SaveAsTemplate writes with.
                templateHtml = await _fileProvider.ReadAllTextAsync(templatePath, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // A read failure is shown to the admin and does not escape; the method still returns
            // the empty string.
            ErrorNotification("Failed to load embedded template: " + ex.Message);
        }

        return templateHtml;
    }
    /// <summary>
    /// Builds the full path to a plugin view, for example "List" becomes the
    /// Views/Admin/List.cshtml file under the plugin folder, so lookup does not depend on
    /// controller naming conventions.
    /// </summary>
    private string GetViewPath(string viewName)
    {

        return "~/Plugins/MelveVo.PDFInvoice/Areas/PDFInvoice/Views/Admin/" + viewName + ".cshtml";
    }
    /// <summary>
    /// The two steps run in this order: the sanitizer processes the submitted HTML first, and the
    /// body attributes from the model are written in afterwards.
    /// </summary>
    private void SanitizeTemplateModelHtml(PDFTemplateModel model)
    {
        model.HtmlTemplate = HtmlSanitizationHelper.SanitizeHtml(model.HtmlTemplate);
        model.HtmlTemplate = TemplateHtmlParser.ApplyBodyAttributes(model.HtmlTemplate, model.BodyAttributes);
    }

    /// <summary>
    /// Reports missing native PDF or editor libraries as error notifications only; it never stops
    /// the calling action.
    /// </summary>
    private async Task CheckDependencies()
    {
        var dependencyCheck = await WkHtmlLibraryExtentions.CheckDllLibrrayFileAsync();
        // Item1 carries the problem text; an empty or whitespace value means the check passed.
        if (!string.IsNullOrWhiteSpace(dependencyCheck.Item1))
        {
            ErrorNotification($"WkHtmlLibrary: {dependencyCheck.Item1}");
        }

        var tinymceCheck = await TinyMCELibraryExtentions.CheckTinyMCELibraryAsync();
        if (!string.IsNullOrWhiteSpace(tinymceCheck))
        {
            ErrorNotification($"TinyMCE: {tinymceCheck}");
        }
    }

    /// <summary>
    /// Shows the licence message when there is one. It also warns, with the full type name, when
    /// the registered IPdfService is not the plugin's service. The first format argument is passed
    /// as an empty string.
    /// </summary>
    private async Task CheckLicenceAndPdfService()
    {
        var licenceMessage = await _plugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(licenceMessage))
        {
            ErrorNotification(licenceMessage);
        }

        if (_pdfService is not PdfInfoiceService)
        {
            var warningMessage = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.PdfServiceImplementationError");
            ErrorNotification(string.Format(warningMessage, "", _pdfService.GetType().FullName));
        }
    }


    /// <summary>
    /// An optional templateType query value preselects the list filter. The dependency and licence
    /// checks wrap model preparation, so their notifications appear on this page.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? templateType)
    {
        await CheckDependencies();
        var searchModel = new PDFTemplateSearchModel();
        if (templateType.HasValue)
        {
            searchModel.SearchTemplateTypeId = templateType.Value;
        }

        var model = await _PDFTemplateFactory.PreparePDFTemplateSearchModelAsync(searchModel);

        await CheckLicenceAndPdfService();

        return View(GetViewPath("List"), model);
    }
    /// <summary>
    /// AJAX endpoint for the list grid; it returns the prepared page of templates as JSON for the
    /// posted search filters.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(PDFTemplateSearchModel searchModel)
    {
        var model = await _PDFTemplateFactory.PreparePDFTemplateListModelAsync(searchModel);

        return Json(model);
    }

    /// <summary>
    /// Starts the form from a template that the service builds from a fixed preconfigured name. It
    /// then overrides the type if one was passed, and gives it a default display name.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create(string preconfiguredTemplate = "", int? templateType = null)
    {
        await CheckDependencies();

        // If the service returns null, the type override is skipped and the factory prepares the
        // model without an entity.
        var template = await _PDFTemplateService.CreateTemplateFromPreconfiguredAsync("SyraDex");
        if (templateType.HasValue && template != null)
        {
            template.TemplateTypeId = templateType.Value;
        }
        var model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(null, template);
        model.Name = "New Order Invoice";

        await CheckLicenceAndPdfService();

        return View(GetViewPath("Create"), model);
    }
    /// <summary>
    /// The form-name attribute sets continueEditing to true when the "save-continue" button
    /// submitted the form. That flag picks the redirect target after a successful save.
    /// </summary>
    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create(PDFTemplateModel model, bool continueEditing)
    {
        if (ModelState.IsValid)
        {
            // Validate template structure
            var (isValid, errorMessage) = TemplateHtmlParser.ValidateTemplateStructure(model.HtmlTemplate);
            // An invalid structure re-renders the Create view with the admin's input. It is
            // re-prepared with no entity so the lists refill, and nothing is saved.
            if (!isValid)
            {
                ErrorNotification(errorMessage);
                model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(model, null);
                return View(GetViewPath("Create"), model);
            }

            //sanitize the html so it cannot connect to the outside through js or images or anything that can call the outside. 
            SanitizeTemplateModelHtml(model);

            // sanitize date/phone format fields: if they contain the localhost URL
            // (probably accidentally captured from page context), revert to defaults
            if (string.Equals(model.DateFormat, "https://localhost:7286", StringComparison.Ordinal))
                model.DateFormat = string.Empty;
            if (string.Equals(model.PhoneNumberFormat, "https://localhost:7286", StringComparison.Ordinal))
                model.PhoneNumberFormat = string.Empty;

            // The model is mapped to a new entity only after sanitizing, so the stored HTML is the
            // cleaned version.
            var pdfTemplate = model.ToEntity<PDFTemplate>();
            await _PDFTemplateService.InsertPDFTemplateAsync(pdfTemplate);

            // SaveAcl needs the Id assigned by the insert, and the SubjectToAcl value it sets is
            // written only by the update that follows.
            await SaveAcl(pdfTemplate, model);

            //after save we want to store the model into the html then resave it with the extra info we have.
            await _PDFTemplateService.UpdatePDFTemplateAsync(pdfTemplate);

            //activity log
            await _customerActivityService.InsertActivityAsync("AddNewPDFTemplate",
                string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.ActivityLog.AddNewPDFTemplate"), pdfTemplate.AdminComment), pdfTemplate);

            // The activity entry above uses the template's AdminComment as its format argument,
            // not its name.
            var msg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.Created");
            SuccessNotification(msg);

            // With continue-editing the admin lands on the new template's edit page. Otherwise the
            // list reopens filtered to the saved template's type, for example templateType=2 for a
            // type-2 template.
            return continueEditing
                ? RedirectToAction("Edit", new { id = pdfTemplate.Id })
                : RedirectToAction("List", new { templateType = pdfTemplate.TemplateTypeId });
        }

        // Reached only when model binding or validation failed; no database work has happened at
        // this point.
        model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(model, null);
        return View(GetViewPath("Create"), model);
    }

    #region Edit
    /// <summary>
    /// An unknown id returns to the list instead of showing an error.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        await CheckDependencies();
        var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
        if (pdfTemplate is null)
            return RedirectToAction("List");

        var model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(null, pdfTemplate);

        await CheckLicenceAndPdfService();

        return View(GetViewPath("Edit"), model);
    }
    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(PDFTemplateModel model, bool continueEditing)
    {
        var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(model.Id);
        if (pdfTemplate is null)
            return RedirectToAction("List");

        if (ModelState.IsValid)
        {
            // Validate template structure
            var (isValid, errorMessage) = TemplateHtmlParser.ValidateTemplateStructure(model.HtmlTemplate);
            if (!isValid)
            {
                ErrorNotification(errorMessage);
                // Re-prepares with both the posted model and the stored entity, so the admin keeps
                // their edits while the entity supplies what the form does not carry.
                model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(model, pdfTemplate);
                return View(GetViewPath("Edit"), model);
            }

            //sanitize the html so it cannot connect to the outside through js or images or anything that can call the outside.
            SanitizeTemplateModelHtml(model);

            // sanitize date/phone format fields: if they contain the localhost URL
            // (probably accidentally captured from page context), revert to defaults
            if (string.Equals(model.DateFormat, "https://localhost:7286", StringComparison.Ordinal))
                model.DateFormat = string.Empty;
            if (string.Equals(model.PhoneNumberFormat, "https://localhost:7286", StringComparison.Ordinal))
                model.PhoneNumberFormat = string.Empty;

            // Copies the model's values onto the loaded entity instead of creating a new one, so
            // the Id and the database row stay the same.
            pdfTemplate = model.ToEntity(pdfTemplate);
            // This first update stores the edited fields. SaveAcl may then change SubjectToAcl,
            // which the second update stores.
            await _PDFTemplateService.UpdatePDFTemplateAsync(pdfTemplate);

            // Role ids that are missing from the post are treated as deselected, so their ACL
            // records are deleted.
            await SaveAcl(pdfTemplate, model);


            //after save we want to store the model into the html then resave it with the extra info we have. 
            await _PDFTemplateService.UpdatePDFTemplateAsync(pdfTemplate);
            //activity log
            await _customerActivityService.InsertActivityAsync("EditPDFTemplate",
                string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.ActivityLog.EditPDFTemplate"), pdfTemplate.AdminComment), pdfTemplate);

            var msg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.Edited");
            SuccessNotification(msg);

            return continueEditing
                ? RedirectToAction("Edit", new { id = pdfTemplate.Id })
                : RedirectToAction("List", new { templateType = pdfTemplate.TemplateTypeId });
        }

        // Invalid input re-renders Edit without saving anything.
        model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(model, pdfTemplate);
        return View(GetViewPath("Edit"), model);
    }
    /// <summary>
    /// An unknown id redirects to the list without a message. The activity entry is written after
    /// deletion using the entity still held in memory.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
        if (pdfTemplate is null)
            return RedirectToAction("List");
        await _PDFTemplateService.DeletePDFTemplateAsync(pdfTemplate);

        //activity log
        await _customerActivityService.InsertActivityAsync("DeletePDFTemplate",
            string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.ActivityLog.DeletePDFTemplate"), pdfTemplate.AdminComment), pdfTemplate);
        var msg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.Deleted");
        SuccessNotification(msg);
        return RedirectToAction("List");
    }

    /// <summary>
    /// Runs for an Edit post that carries a "loadtemplate" form value. The preconfigured file's
    /// content replaces the stored template's name, HTML and admin comment and is saved right away,
    /// so any unsaved form edits are discarded.
    /// </summary>
    [HttpPost, ActionName("Edit")]
    [FormValueRequired("loadtemplate")]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LoadTemplateEdit(PDFTemplateModel model)
    {
        var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(model.Id);
        if (pdfTemplate is null)
            return RedirectToAction("List");

        // Load embedded template
        var embeddedTemplate = await GetEmbeddedTemplate(model.PreconfiguredTemplate);
        // An empty result, from a bad name, a missing file or a read error, leaves the template
        // unchanged and shows no success message.
        if (!string.IsNullOrWhiteSpace(embeddedTemplate))
        {
            //load the embedded template straight into the pdf template and save it out
            //we don't want to re-prepare the model to make inserting it into the model easier
            pdfTemplate.Name = model.PreconfiguredTemplate;
            pdfTemplate.HtmlTemplate = embeddedTemplate;
            pdfTemplate.AdminComment = "Loaded embedded template: " + model.PreconfiguredTemplate;

            // Validation here only warns; the template is saved even when the loaded file fails
            // the structure check.
            var (isValid, errorMessage) = TemplateHtmlParser.ValidateTemplateStructure(embeddedTemplate);
            if (!isValid)
            {
                ErrorNotification("Warning: Preconfigured template failed validation: " + errorMessage);
            }
            
            await _PDFTemplateService.UpdatePDFTemplateAsync(pdfTemplate);
            var successMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.EmbeddedTemplateLoaded");
            SuccessNotification(successMsg);
        }

        return RedirectToAction("Edit", new { id = pdfTemplate.Id });
    }
    /// <summary>
    /// Runs for a Create post with a "loadtemplate" value. Nothing is stored; the parser fills the
    /// posted model from the file's HTML, and the Create view is shown again with it.
    /// </summary>
    [HttpPost, ActionName("Create")]
    [FormValueRequired("loadtemplate")]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LoadTemplateCreate(PDFTemplateModel model)
    {
        // Load embedded template
        var embeddedTemplate = await GetEmbeddedTemplate(model.PreconfiguredTemplate);
        if (!string.IsNullOrWhiteSpace(embeddedTemplate))
        {

            // The parser writes straight into the bound model, so values it sets replace what the
            // admin had typed.
            TemplateHtmlParser.PopulateModelFromHtml(model, embeddedTemplate);

            var (isValid, errorMessage) = TemplateHtmlParser.ValidateTemplateStructure(embeddedTemplate);
            if (!isValid)
            {
                ErrorNotification("Warning: Preconfigured template failed validation: " + errorMessage);
            }

            var successMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.EmbeddedTemplateLoaded");
            SuccessNotification(successMsg);
        }
        else
        {
            // Shown when the name was rejected, the file was missing, or reading failed; the model
            // is re-rendered unchanged.
            var warningMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.NoEmbeddedTemplate");
            ErrorNotification(warningMsg);
        }

        // Reload the create view with populated model
        model = await _PDFTemplateFactory.PreparePDFTemplateModelAsync(model, null);
        return View(GetViewPath("Create"), model);
    }
    #endregion


    #region Save and Delete as template

    /// <summary>
    /// AJAX endpoint that writes a stored template out as a preconfigured .html file and answers
    /// with success and message.
    /// </summary>
    [HttpPost]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]

    public async Task<IActionResult> SaveAsTemplate(int id, string templateName, bool overwrite = false)
    {
        try
        {
            var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
            if (pdfTemplate is null)
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateNotfound");
                return Json(new { success = false, message = errorMsg });
            }

            // A blank name is rejected here, and again below if cleaning leaves nothing.
            if (string.IsNullOrWhiteSpace(templateName))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateNameEmpty");
                return Json(new { success = false, message = errorMsg });
            }
            var invalidChars = Path.GetInvalidFileNameChars();

            // Splits on invalid file-name characters, drops empty pieces, joins the rest with
            // underscores, and trims trailing dots. Example: "Q1/Invoice." gives "Q1_Invoice", and
            // "a//b" gives "a_b" because the empty piece is dropped. A name like ".." trims to
            // empty and is rejected below. The set of invalid characters comes from the running
            // platform.
            var safeName = string.Join("_", templateName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');

            if (string.IsNullOrWhiteSpace(safeName))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateNameEmpty");
                return Json(new { success = false, message = errorMsg });
            }

            // Generate HTML from template model
            var templateHtml = TemplateHtmlParser.BuildHtmlFromModel(pdfTemplate.ToModel<PDFTemplateModel>());

            // Ensure templates directory exists
            var templatesDir = _fileProvider.MapPath($"{PluginDefaults.Folder}/Admin/PreConfiguredTemplates");
            // The folder is created on first save, so a fresh install with no folder still works.
            if (!_fileProvider.DirectoryExists(templatesDir))
            {
                _fileProvider.CreateDirectory(templatesDir);
            }

            // Check if template already exists
            var templatePath = _fileProvider.Combine(templatesDir, $"{safeName}.html");
            // An existing file is replaced only when overwrite is true. The success message
            // follows the overwrite flag, not whether a file actually existed.
            if (_fileProvider.FileExists(templatePath) && !overwrite)
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateExists");
                return Json(new { success = false, message = errorMsg });
            }

            // Save template to file
            await _fileProvider.WriteAllTextAsync(templatePath, templateHtml, Encoding.UTF8);
            // The HTML written above is rebuilt from the stored entity mapped to a model, so edits
            // not yet saved in the browser are not included.
            var successMsg = overwrite
                ? await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateOverwritten")
                : await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateSuccess");

            return Json(new { success = true, message = successMsg });
        }
        catch (Exception ex)
        {
            var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.SaveTemplateError");
            return Json(new { success = false, message = string.Format(errorMsg, ex.Message) });
        }
    }

    /// <summary>
    /// AJAX endpoint that removes a preconfigured file. In order, it checks for a blank name, then
    /// a protected default name, then invalid characters, then that the file exists, and finally
    /// that at least one other template will remain.
    /// </summary>
    [HttpPost]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]

    public async Task<IActionResult> DeletePreconfiguredTemplate(string templateName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(templateName))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateNameEmpty");
                return Json(new { success = false, message = errorMsg });
            }

            // Protect default templates from deletion
            var defaultTemplates = new[] { "Simple", "Full", "Small" };
            // The comparison ignores case, so "simple" or "FULL" are blocked the same way.
            if (defaultTemplates.Contains(templateName, StringComparer.OrdinalIgnoreCase))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteDefaultTemplateBlocked");
                return Json(new { success = false, message = errorMsg });
            }

            // Validate template name doesn't contain invalid characters
            var invalidChars = Path.GetInvalidFileNameChars();
            // Unlike SaveAsTemplate, names with invalid characters are rejected outright rather
            // than cleaned.
            if (templateName.Any(c => invalidChars.Contains(c)))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateInvalidChars");
                return Json(new { success = false, message = errorMsg });
            }

            var templatesDir = _fileProvider.MapPath($"{PluginDefaults.Folder}/Admin/PreConfiguredTemplates");
            var filePath = _fileProvider.Combine(templatesDir, $"{templateName}.html");

            if (!_fileProvider.FileExists(filePath))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateNotfound");
                return Json(new { success = false, message = errorMsg });
            }

            //  Prevent deleting the last template
            var templateFiles = _fileProvider.EnumerateFiles(templatesDir, "*.html", topDirectoryOnly: true).ToList();
            // Counts the other .html files in the top folder only. If the one being deleted is the
            // only file, for example just "Custom.html", deletion is refused.
            var remainingTemplates = templateFiles.Where(f => !f.Equals(filePath, StringComparison.OrdinalIgnoreCase)).ToList();
            if (!remainingTemplates.Any())
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteLastTemplateBlocked");
                return Json(new { success = false, message = errorMsg });
            }

            // Delete template file
            _fileProvider.DeleteFile(filePath);
            var successMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateSuccess");
            return Json(new { success = true, message = successMsg });
        }
        catch (Exception ex)
        {
            var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.DeleteTemplateError");
            return Json(new { success = false, message = string.Format(errorMsg, ex.Message) });
        }
    }
    /// <summary>
    /// Renders a template against a real order and returns the HTML directly. Every failure,
    /// including a missing order or shipment, comes back as a text/html body instead of a redirect,
    /// except for an unknown template id.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> PreviewHTML(int id)
    {
        try
        {
            string html;
            if (_isEnableLogging)
            {
                await LogAction($"PDFInvoiceAdmin - Attempting HTML preview for Template ID: {id}");
            }

            // Get template
            var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
            if (pdfTemplate is null)
            {
                return RedirectToAction("List");
            }

            // Takes the first order the search returns for the template's store; a single-row page
            // keeps the query small.
            var orders = await _orderService.SearchOrdersAsync(storeId: pdfTemplate.StoreId, pageSize: 1);
            var order = orders.FirstOrDefault();
            Shipment shipment = null;

            //We need to do some special handling to take care of the packing slip
            //the preview needs an order that already has a shipment
            if(pdfTemplate.TemplateType == TemplateType.PackagingSlip)
            {
                // Packaging slips need a shipment, so the first shipment of the chosen order is
                // tried first.
                if (order != null)
                {
                    var shipmentfortheorder = await _shipmentService.GetAllShipmentsAsync(orderId:order.Id,pageSize: 1);
                    shipment=shipmentfortheorder.FirstOrDefault();
                }
                //Go through the latest orders until we find a shipment we can use. 
                if (shipment==null)
                {
                   // Falls back to scanning up to 100 orders for the store. It stops at the first
                   // one with a shipment, so an order with its only shipment beyond that page is
                   // not found.
                   var ordertoloop =await _orderService.SearchOrdersAsync(storeId: pdfTemplate.StoreId, pageSize: 100);
                    foreach(var loopOrder in ordertoloop)
                    {
                        var tmpshipmentfortheorder = await _shipmentService.GetAllShipmentsAsync(orderId: loopOrder.Id, pageSize: 1);
                        shipment = tmpshipmentfortheorder.FirstOrDefault();
                        if (shipment != null)
                        {
                            // The shipment and the order must belong together, so the order is
                            // replaced by the one that owns the shipment found.
                            order = loopOrder;//we have to update the order so that the details are correct but the quantity is right
                            break;
                        }

                    }
                }
                // Other template types skip this block and render with a null shipment.
                if(shipment==null)
                {
                   //no shipment could be found
                    var errorMsg="PDF Template Service :: No shipment could be found in any order.";
                    return new ContentResult
                    {
                        Content = errorMsg,
                        ContentType = "text/html"
                    };
                }

            }
            // Reached for non-slip templates when the store has no orders at all.
            if(order==null)
            {
                var errorMsg="PDF Template Service :: No order could be found in the system there is nothing to use.";
                return new ContentResult {
                    Content = errorMsg,
                    ContentType = "text/html"
                };
            }

            // The service renders the template body, and the extractor then wraps it in a full
            // preview document with header and footer handling.
            html = await _pdfInfoiceService.PrintOrdersToHTMLUsingPDFTemplateAsync(pdfTemplate, order, shipment);
            html = HeaderFooterExtractor.BuildHtmlPreviewDocument(html);
            return new ContentResult
            {
                Content = html,
                ContentType = "text/html"
            };
        }
        catch (Exception ex)
        {
            // The exception text is HTML-encoded before it is placed into the markup, so it
            // displays as text.
            var encodedMessage = WebUtility.HtmlEncode(ex.Message);
            var errorHtml = "<html><body>Error generating preview: " + encodedMessage + "</body></html>";
            return new ContentResult
            {
                Content = errorHtml,
                ContentType = "text/html"
            };
        }
    }

    /// <summary>
    /// Same order and shipment selection as the HTML preview. Here, missing data and exceptions
    /// become error notifications with a redirect back to the template's edit page, and success
    /// returns a PDF download.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> PreviewPDF(int id)
    {
        try
        {
            if (_isEnableLogging)
            {
                await LogAction($"PDFInvoiceAdmin - Attempting PDF preview for Template ID: {id}");
            }

            var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
            if (pdfTemplate == null)
            {
                return RedirectToAction("Edit");
            }

            // First order the search returns for the template's store, one row only.
            var orders = await _orderService.SearchOrdersAsync(storeId: pdfTemplate.StoreId, pageSize: 1);
            var order = orders.FirstOrDefault();
            Shipment shipment = null;

            if (pdfTemplate.TemplateType == TemplateType.PackagingSlip)
            {
                if(order!=null)
                {

                    var shipments = await _shipmentService.GetAllShipmentsAsync(orderId: order.Id, pageSize: 1);
                    shipment = shipments.FirstOrDefault();
                }
                
                if (shipment == null)
                {
                    // Up to 100 orders are scanned; the first one with a shipment replaces the
                    // order so both match in the slip.
                    orders = await _orderService.SearchOrdersAsync(storeId: pdfTemplate.StoreId, pageSize: 100);
                    foreach (var loopOrder in orders)
                    {
                        var loopShipments = await _shipmentService.GetAllShipmentsAsync(orderId: loopOrder.Id, pageSize: 1);
                        shipment = loopShipments.FirstOrDefault();
                        if (shipment != null)
                        {
                            order = loopOrder;
                            break;
                        }
                    }
                }

                // Without a shipment a packaging slip cannot be rendered, so the admin is sent
                // back to edit with a notification.
                if (shipment == null)
                {
                    ErrorNotification("PDF Template Service: No shipment found for preview. Cannot generate packaging slip preview.");
                    return RedirectToAction("Edit", new { id = id });
                }
            }

            if (order == null)
            {
                ErrorNotification("PDF Template Service: No order found for preview.");
                return RedirectToAction("Edit", new { id = id });
            }

            // The whole PDF is buffered in memory before it is returned.
            byte[] pdfBytes;

            // Generate PDF using PrintOrdersToPdfUsingPDFTemplateAsync
            using (var stream = new MemoryStream())
            {
                // The bytes are copied out inside the using block because the stream is disposed
                // when the block ends. The download name uses the order's id, for example order 42
                // gives "Order_42_Preview.pdf".
                await _pdfInfoiceService.PrintOrdersToPdfUsingPDFTemplateAsync(stream, pdfTemplate, order, shipment);
                pdfBytes = stream.ToArray();
            }

            // Return PDF file for download
            return File(pdfBytes, MimeTypes.ApplicationPdf, $"Order_{order.Id}_Preview.pdf");
        }
        catch (Exception ex)
        {
            ErrorNotification(ex.Message);
            return RedirectToAction("Edit", new { id = id });
        }
    }
    #endregion
    /// <summary>
    /// Returns a sample value for an editor token as JSON. Only %logo% is handled, matched without
    /// regard to case; every other token returns success false with an empty value.
    /// </summary>
    [HttpGet]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetTokenPreviewValue(string tokenName, int storeId = 0)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(tokenName))
            {
                return Json(new { success = false, value = "" });
            }

            // Handle %logo% token
            if (tokenName.Equals("%logo%", StringComparison.OrdinalIgnoreCase))
            {
                // For %logo%, success is true even when only the placeholder is found.
                var logoUrl = string.Empty;
                
                // Get PDFInvoiceSettings (plugin settings)
                var pdfInvoiceSettings = await _settingService.LoadSettingAsync<PDFInvoiceSettings>(storeId);
                // The plugin's own logo setting for the given store is tried first.
                var pictureId = pdfInvoiceSettings.LogoPictureId;
                
                // If PDFInvoiceSettings doesn't have LogoPictureId, try PdfSettings
                if (pictureId == 0)
                {
                    // A zero id in the plugin settings falls back to the platform's PDF logo
                    // setting for the same store.
                    var pdfSettings = await _settingService.LoadSettingAsync<PdfSettings>(storeId);
                    pictureId = pdfSettings.LogoPictureId;
                }

                // If pictureId > 0, try to get the picture
                if (pictureId > 0)
                {
                    // Only positive ids are looked up, so zero or negative ids go straight to the
                    // placeholder. A missing picture also leaves the URL empty.
                    var picture = await _pictureService.GetPictureByIdAsync(pictureId);
                    if (picture != null)
                    {
                        var (pictureUrl, _) = await _pictureService.GetPictureUrlAsync(picture);
                        logoUrl = pictureUrl;
                    }
                }

                // If still no logo found, use the placeholder
                if (string.IsNullOrEmpty(logoUrl))
                {
                    logoUrl = "/images/uploaded/000080.png";
                }

                // Exceptions are caught below and returned with success false and the exception
                // message in an error field.
                return Json(new { success = true, value = logoUrl });
            }

            // For other tokens, return empty
            return Json(new { success = false, value = "" });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, value = "", error = ex.Message });
        }
    }

    /// <summary>
    /// Downloads the stored HTML exactly as saved; a null template body gives an empty file. An
    /// unknown id shows a notification and returns to the list.
    /// </summary>
    [HttpGet]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]

    public async Task<IActionResult> ExportTemplate(int id)
    {
        try
        {
            var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
            if (pdfTemplate is null)
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ExportTemplateNotFound"));
                return RedirectToAction("List");
            }

            // Get the HTML template content
            var htmlContent = pdfTemplate.HtmlTemplate ?? string.Empty;

            // Sanitize the template name for filename
            var safeFileName = string.Join("_", pdfTemplate.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
            // Uses the same name cleaning as SaveAsTemplate, plus the id. For example,
            // "Invoice/EU" with id 7 gives "Invoice_EU_7.html". A null Name throws inside Split,
            // which the catch turns into a notification and a redirect to the edit page.
            var fileName = $"{safeFileName}_{id}.html";

            // Convert HTML content to bytes
            var bytes = Encoding.UTF8.GetBytes(htmlContent);

            // Return file for download
            return File(bytes, "text/html", fileName);
        }
        catch (Exception ex)
        {
            ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ExportTemplateError"), ex.Message));
            return RedirectToAction("Edit", new { id = id });
        }
    }
    /// <summary>
    /// AJAX endpoint that replaces only the stored HTML of an existing template with an uploaded
    /// file. All other fields stay as they were. Every failure message is formatted through the
    /// same wrapper resource, with the detail as its argument.
    /// </summary>
    [HttpPost]

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]

    public async Task<IActionResult> ImportTemplate(int id, IFormFile file)
    {
        try
        {
            var pdfTemplate = await _PDFTemplateService.GetPDFTemplateByIdAsync(id);
            if (pdfTemplate is null)
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNotfound");
                return Json(new { success = false, message = errorMsg });
            }

            // A missing upload and a zero-length upload are treated the same way.
            if (file == null || file.Length == 0)
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
                return Json(new { success = false, message = string.Format(errorMsg, await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNotfound")) });
            }

            // Validate file size (max 5MB)
            if (file.Length > 5 * 1024 * 1024)
            {
                // Reached when the upload is larger than 5 * 1024 * 1024 = 5,242,880 bytes; a file
                // of exactly that size is accepted.
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
                var sizeError = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateExceedsMaxSize");
                return Json(new { success = false, message = string.Format(errorMsg, sizeError) });
            }

            // Validate file extension
            var fileExtension = Path.GetExtension(file.FileName).ToLowerInvariant();
            // The extension is lower-cased first, so "Invoice.HTML" passes, while "Invoice.htm" or
            // a file with no extension is rejected.
            if (fileExtension != ".html")
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
                var extError = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateInvalidExtension");
                return Json(new { success = false, message = string.Format(errorMsg, extError) });
            }

            // Read file content
            string htmlContent;
            // The upload is decoded as UTF-8.
            using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8))
            {
                htmlContent = await reader.ReadToEndAsync();
            }

            // Content that is only whitespace is rejected like an empty file.
            if (string.IsNullOrWhiteSpace(htmlContent))
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
                var emptyError = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNotfound");
                return Json(new { success = false, message = string.Format(errorMsg, emptyError) });
            }

            // Validate template structure
            var (isValid, errorMessage) = TemplateHtmlParser.ValidateTemplateStructure(htmlContent);
            // The structure is checked on the uploaded text as read, before sanitizing and
            // document completion change it.
            if (!isValid)
            {
                var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
                return Json(new { success = false, message = string.Format(errorMsg, errorMessage) });
            }

            // Sanitize HTML content to prevent XSS attacks
            htmlContent = HtmlSanitizationHelper.SanitizeDocument(htmlContent);

            // Ensure HTML is complete
            htmlContent = TemplateHtmlParser.EnsureCompleteDocument(htmlContent);

            // Update template with imported HTML
            pdfTemplate.HtmlTemplate = htmlContent;
            // The HTML saved here has been sanitized and completed into a full document. The
            // activity entry that follows records both the template name and the uploaded file
            // name.
            await _PDFTemplateService.UpdatePDFTemplateAsync(pdfTemplate);

            // Log activity
            await _customerActivityService.InsertActivityAsync("ImportPDFTemplate",
                string.Format(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.ActivityLog.ImportPDFTemplate"), pdfTemplate.Name, file.FileName), pdfTemplate);

            // Any exception from reading, parsing or saving is returned below as a failure message
            // containing the exception text, using the same wrapper resource.
            var successMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateSuccess");
            return Json(new { success = true, message = successMsg });
        }
        catch (Exception ex)
        {
            var errorMsg = await _localizationService.GetResourceAsync("Admin.ZENDATRA.PDFInvoice.Controllers.General.ImportTemplateNoFile");
            return Json(new { success = false, message = string.Format(errorMsg, ex.Message) });
        }
    }
}
