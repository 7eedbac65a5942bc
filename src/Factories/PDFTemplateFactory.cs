/*
 * Builds the admin view models for PDF templates: a search model with store and language lists, a
 * paged grid list model, and the edit model. The grid path maps each entity and calls
 * PreparePDFTemplateModelAsync with excludeProperties set to true, which only fills the language
 * and store names. The edit path (excludeProperties false) does much more. It splits the stored
 * HTML into editable content and body attributes and lists the pre-configured .html templates from
 * the plugin folder. It then builds the token help text and fills select lists for template types,
 * customer roles, languages, stores, and date and phone number formats. The two static format
 * arrays and the CustomFormat marker drive the format lists.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Factories;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.PDFInvoice.Factories
{
    /// <summary>
    /// Represents the template model factory
    /// </summary>
    public class PDFTemplateFactory : IPDFTemplateFactory
    {
        #region Fields

        private readonly CatalogSettings _catalogSettings;
        private readonly IBaseAdminModelFactory _baseAdminModelFactory;
        private readonly IAclSupportedModelFactory _aclSupportedModelFactory;
        private readonly IStoreMappingSupportedModelFactory _storeMappingSupportedModelFactory;
        private readonly IPDFTemplateService _pdfTemplateService;
        private readonly ILocalizationService _localizationService;
        private readonly ILanguageService _languageService;
        private readonly IStoreService _storeService;
        private readonly IStoreMappingService _storeMappingService;
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly INopFileProvider _fileProvider;

        /// <summary>
        /// Marker value for the last item of the date and phone format lists; that item is selected
        /// when the model holds a non-empty format that is not in the matching predefined array.
        /// </summary>
        internal const string CustomFormat = "__custom__";

        #endregion 

        #region Ctor

        public PDFTemplateFactory(CatalogSettings catalogSettings,
            IBaseAdminModelFactory baseAdminModelFactory,
            IAclSupportedModelFactory aclSupportedModelFactory,
            IStoreMappingSupportedModelFactory storeMappingSupportedModelFactory,
            IPDFTemplateService pdfTemplateService,
            ILocalizationService localizationService,
            ILanguageService languageService,
            IStoreService storeService,
            IStoreMappingService storeMappingService,
            IMessageTokenProvider messageTokenProvider,
            INopFileProvider fileProvider)
        {
            _catalogSettings = catalogSettings;
            _baseAdminModelFactory = baseAdminModelFactory;
            _aclSupportedModelFactory = aclSupportedModelFactory;
            _storeMappingSupportedModelFactory = storeMappingSupportedModelFactory;
            _pdfTemplateService = pdfTemplateService;
            _localizationService = localizationService;
            _languageService = languageService;
            _storeService = storeService;
            _storeMappingService = storeMappingService;
            _messageTokenProvider = messageTokenProvider;
            _fileProvider = fileProvider;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Get pre-configured templates
        /// </summary>
        /// <returns>Result</returns>
        private IList<string> GetPreconfiguredTemplates()
        {
            var result = new List<string>();

            // Pre-configured templates are read from a fixed subfolder of the plugin folder,
            // resolved to a physical path by the file provider.
            var directoryPath = _fileProvider.MapPath(PluginDefaults.Folder + "Admin/PreConfiguredTemplates/");

            if (!_fileProvider.DirectoryExists(directoryPath))
            {
                // Creating the folder when it is absent means a fresh install gets an empty list
                // from the enumeration below instead of enumerating a missing directory.
                _fileProvider.CreateDirectory(directoryPath);
            }

            // Only files matching *.html in this folder are picked up.
            var files = _fileProvider.EnumerateFiles(directoryPath, "*.html");

            foreach (string file in files)
            {
                // The display name is the file name without its extension, so a file named
                // invoice.html is listed as invoice; the order is whatever the file provider
                // returns.
                result.Add(_fileProvider.GetFileNameWithoutExtension(file));
            }

            return result;
        }

        /// <summary>
        /// Prepare allowed tokens
        /// </summary>
        /// <param name="model">Template model</param>
        private async Task PrepareAllowedTokensAsync(PDFTemplateModel model)
        {
            // Store, order and customer token groups are offered for every template type;
            // packaging slips also get the shipment group.
            var allowedTokens = new List<string>
            {
                TokenGroupNames.StoreTokens,
                TokenGroupNames.OrderTokens,
                TokenGroupNames.CustomerTokens
            };

            //add shipment tokens for the delivery template
            if (model.TemplateTypeId == (int)TemplateType.PackagingSlip)
                allowedTokens.Add(TokenGroupNames.ShipmentTokens);

            //prepare model of allowed tokens
            var allowedTokensString = string.Join(", ", await _messageTokenProvider.GetListOfAllowedTokensAsync(allowedTokens));
            // The help text is the comma-joined token list, a blank line, the localized table help
            // resource, and a trailing newline.
            model.AllowedTokens = allowedTokensString + Environment.NewLine + Environment.NewLine
                + await _localizationService.GetResourceAsync("Plugins.FN.PDFInvoice.PDFTemplate.Fields.AllowedTokens.Table")
                + Environment.NewLine;

            // Order summary tokens come from a static list and are the same for every template
            // type.
            var orderSummaryTokensString = string.Join(", ", MessageTokenProviderExtensions.GetListOfAllowedOrderSummaryTokens());
            model.AllowedOrderSummaryTokens = orderSummaryTokensString + Environment.NewLine;

            var orderItemTokensString = string.Join(", ", MessageTokenProviderExtensions.GetListOfAllowedOrderItemTokens());
            model.AllowedOrderItemTokens = orderItemTokensString + Environment.NewLine;

            //add shipment item tokens for the delivery template
            if (model.TemplateTypeId == (int)TemplateType.PackagingSlip)
            {
                orderItemTokensString = string.Join(", ", MessageTokenProviderExtensions.GetListOfAllowedShipmentItemTokens());
                // For packaging slips the shipment item line and then the shipment token line are
                // appended after the order item line, so all of them share the
                // AllowedOrderItemTokens text.
                model.AllowedOrderItemTokens += orderItemTokensString + Environment.NewLine;

                orderItemTokensString = string.Join(", ", MessageTokenProviderExtensions.GetListOfAllowedShipmentTokens());
                model.AllowedOrderItemTokens += orderItemTokensString + Environment.NewLine;
            }

            var orderNoteTokensString = string.Join(", ", MessageTokenProviderExtensions.GetListOfAllowedOrderNoteTokens());
            // Order note tokens are appended to the order item help text for every template type,
            // always as its last line.
            model.AllowedOrderItemTokens += orderNoteTokensString + Environment.NewLine;
        }

        /// <summary>
        /// Prepare available date formats
        /// </summary>
        /// <param name="model">Template model</param>
        private async Task PrepareAvailableDateFormatsAsync(PDFTemplateModel model)
        {
            // A single instant is captured so every example in the list shows the same moment.
            var now = DateTime.UtcNow;

            //date format
            model.AvailableDateFormats ??= new List<SelectListItem>();
            // Clearing first means a second call on the same model rebuilds the list instead of
            // appending duplicates.
            model.AvailableDateFormats.Clear();
            var currentDateFormat = model.DateFormat ?? string.Empty;
            // The comparison is ordinal and case-sensitive. Empty selects the None item,
            // "yyyy-MM-dd" selects its own item, and "dd/MM/yy" or "YYYY-MM-DD" matches nothing,
            // so the Custom item is selected.
            var isCustomFormat = !string.IsNullOrEmpty(currentDateFormat) && !DateFormats.Any(format => format.Equals(currentDateFormat, StringComparison.Ordinal));

            // The None item has an empty value and comes first.
            model.AvailableDateFormats.Add(new SelectListItem
            {
                Value = string.Empty,
                Text = await _localizationService.GetResourceAsync("Plugins.FN.PDFInvoice.PDFTemplate.Fields.DateFormat.None"),
                Selected = string.IsNullOrEmpty(currentDateFormat)
            });

            foreach (var dateFormat in DateFormats)
            {
                string exampleDate;
                try
                {
                    // No culture is passed, so the example uses the current culture's month and
                    // day names.
                    exampleDate = now.ToString(dateFormat);
                }
                catch
                {
                    // If a pattern cannot be applied, the raw pattern is shown as its own example,
                    // so the list still builds.
                    exampleDate = dateFormat;
                }

                // Item text is the pattern followed by its example in parentheses, and the value
                // is the pattern itself.
                model.AvailableDateFormats.Add(new SelectListItem
                {
                    Value = dateFormat,
                    Text = $"{dateFormat} ({exampleDate})",
                    Selected = dateFormat.Equals(currentDateFormat, StringComparison.Ordinal)
                });
            }

            // The Custom item always comes last, after every predefined format.
            model.AvailableDateFormats.Add(new SelectListItem
            {
                Value = CustomFormat,
                Text = await _localizationService.GetResourceAsync("Plugins.FN.PDFInvoice.PDFTemplate.Fields.DateFormat.Custom"),
                Selected = isCustomFormat
            });
        }

        /// <summary>
        /// Prepare available phone number formats
        /// </summary>
        /// <param name="model">Template model</param>
        private async Task PrepareAvailablePhoneNumberFormatsAsync(PDFTemplateModel model)
        {
            model.AvailablePhoneNumberFormats ??= new List<SelectListItem>();
            // Cleared for the same reason as the date list, so repeated preparation does not
            // duplicate items.
            model.AvailablePhoneNumberFormats.Clear();

            var currentFormat = model.PhoneNumberFormat ?? string.Empty;
            // Same ordinal matching as the date formats: a non-empty format outside
            // PhoneNumberFormats selects the Custom item.
            var isCustomFormat = !string.IsNullOrEmpty(currentFormat) && !PhoneNumberFormats.Any(format => format.Equals(currentFormat, StringComparison.Ordinal));

            model.AvailablePhoneNumberFormats.Add(new SelectListItem
            {
                Value = string.Empty,
                Text = await _localizationService.GetResourceAsync("Plugins.FN.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat.None"),
                Selected = string.IsNullOrEmpty(currentFormat)
            });

            foreach (var phoneNumberFormat in PhoneNumberFormats)
            {
                // A fixed sample digit string is run through the formatter so the item text
                // previews the pattern's output.
                var exampleNumber = MessageTokenProviderExtensions.FormatPolishPhone("1234567890", phoneNumberFormat);
                if (phoneNumberFormat.Contains(';'))
                    exampleNumber += " / " + MessageTokenProviderExtensions.FormatPolishPhone("11234567890", phoneNumberFormat);

                model.AvailablePhoneNumberFormats.Add(new SelectListItem
                {
                    Value = phoneNumberFormat,
                    Text = $"{phoneNumberFormat} ({exampleNumber})",
                    Selected = phoneNumberFormat.Equals(currentFormat, StringComparison.Ordinal)
                });
            }

            model.AvailablePhoneNumberFormats.Add(new SelectListItem
            {
                Value = CustomFormat,
                Text = await _localizationService.GetResourceAsync("Plugins.FN.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat.Custom"),
                Selected = isCustomFormat
            });
        }

        /// <summary>
        /// Prepare the select list item
        /// </summary>
        /// <param name="items">Select list items</param>
        /// <param name="withSpecialDefaultItem">Whether to insert the first special item for the default value</param>
        /// <param name="defaultItemText">Default item text; pass null to use "Select" text</param>
        private async Task PrepareDefaultItemAsync(IList<SelectListItem> items, bool withSpecialDefaultItem, string defaultItemText = null)
        {
            // The null check runs before the early return, so a null list throws even when no
            // default item is requested.
            ArgumentNullException.ThrowIfNull(items);

            if (!withSpecialDefaultItem)
                return;

            //prepare item text
            defaultItemText ??= await _localizationService.GetResourceAsync("Admin.Common.Select");

            //insert this default item at first
            items.Insert(0, new SelectListItem { Text = defaultItemText, Value = "0" });
        }

        /// <summary>
        /// Prepare available template types
        /// </summary>
        /// <param name="items">Select list items</param>
        /// <param name="withSpecialDefaultItem">Whether to insert the first special item for the default value</param>
        /// <param name="defaultItemText">Default item text; pass null to use "Select" text</param>
        private async Task PrepareAvailableTemplateTypesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            ArgumentNullException.ThrowIfNull(items);

            // Invoice only names the enum type whose values are listed; false keeps that value
            // from being marked as selected.
            foreach (var item in await TemplateType.Invoice.ToSelectListAsync(false))
                items.Add(item);

            // The default item is added after the enum items, and PrepareDefaultItemAsync inserts
            // it at the front.
            await PrepareDefaultItemAsync(items, withSpecialDefaultItem, defaultItemText);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Prepare PDF template search model
        /// </summary>
        /// <param name="searchModel">PDF template search model</param>
        /// <returns>PDF template search model</returns>
        public virtual async Task<PDFTemplateSearchModel> PreparePDFTemplateSearchModelAsync(PDFTemplateSearchModel searchModel)
        {
            ArgumentNullException.ThrowIfNull(searchModel);

            //prepare available stores
            await _baseAdminModelFactory.PrepareStoresAsync(searchModel.AvailableStores);
            // The store dropdown is hidden when the helper reports that the list offers no real
            // choice; languages are handled the same way below.
            searchModel.HideStoresList = searchModel.AvailableStores.SelectionIsNotPossible();

            //prepare available languages
            await _baseAdminModelFactory.PrepareLanguagesAsync(searchModel.AvailableLanguages);
            searchModel.HideLanguagesList = searchModel.AvailableLanguages.SelectionIsNotPossible();

            //prepare page parameters
            searchModel.SetGridPageSize();

            return searchModel;
        }

        /// <summary>
        /// Prepare PDF template list model
        /// </summary>
        /// <param name="searchModel">PDF template search model</param>
        /// <returns>PDF template list model</returns>
        public virtual async Task<PDFTemplateListModel> PreparePDFTemplateListModelAsync(PDFTemplateSearchModel searchModel)
        {
            // A type id of 0 or less means no type filter, so null is passed; an id of 2 becomes a
            // one-element list [2].
            var templateTypeIds = searchModel.SearchTemplateTypeId > 0
                ? new List<int> { searchModel.SearchTemplateTypeId }
                : null;

            //get PDF templates
            var pdfTemplates = await _pdfTemplateService.GetAllPDFTemplatesAsync(templateTypeIds,
                storeId: searchModel.SearchStoreId,
                languageId: searchModel.SearchLanguageId,
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize,
                showHidden: true);

            //prepare list model
            return await new PDFTemplateListModel().PrepareToGridAsync(searchModel, pdfTemplates, () =>
            {
                //fill in model values from the entity
                return pdfTemplates.SelectAwait(async x =>
                {
                    // Each entity is mapped and then prepared with excludeProperties true, so grid
                    // rows get only language and store names, not select lists or token help.
                    var pdfTemplateModel = x.ToModel<PDFTemplateModel>();

                    return await PreparePDFTemplateModelAsync(pdfTemplateModel, x, true);
                });
            });
        }

        /// <summary>
        /// Prepare template model
        /// </summary>
        /// <param name="model">PDF template model</param>
        /// <param name="pdfTemplate">PDF template</param>
        /// <param name="excludeProperties">Whether to exclude populating of model properties from the entity</param>
        /// <returns>PDF template model</returns>
        public virtual async Task<PDFTemplateModel> PreparePDFTemplateModelAsync(PDFTemplateModel model, PDFTemplate pdfTemplate, bool excludeProperties = false)
        {
            // A model passed in, such as one rebuilt from a posted form, is kept as is; otherwise
            // a new one is created from the entity, or with the Invoice type when there is no
            // entity.
            if (model == null)
            {
                if (pdfTemplate == null)
                    model = new PDFTemplateModel
                    {
                        //set default PDF template model values
                        TemplateTypeId = (int)TemplateType.Invoice
                    };
                else
                    model = pdfTemplate.ToModel<PDFTemplateModel>();
            }

            if (excludeProperties)
            {
                if (pdfTemplate != null)
                {
                    // The names are looked up by id, and the null-conditional leaves them null
                    // when the id does not resolve.
                    model.Language = (await _languageService.GetLanguageByIdAsync(pdfTemplate.LanguageId))?.Name;
                    model.Store = (await _storeService.GetStoreByIdAsync(pdfTemplate.StoreId))?.Name;
                }
            }
            else
            {
                //parse body attribute
                var (editableContent, bodyAttributes) = TemplateHtmlParser.SplitBodyForEditing(model.HtmlTemplate);
                model.HtmlTemplate = editableContent;
                if (!string.IsNullOrEmpty(bodyAttributes))
                {
                    // BodyAttributes is only overwritten when the split finds attributes, so an
                    // existing value is not cleared by an empty result.
                    model.BodyAttributes = bodyAttributes;
                }

                // Only the first pre-configured template is marked as selected; the flag turns off
                // after the first item.
                var isFirstTemplate = true;
                foreach (var preconfiguredTemplate in GetPreconfiguredTemplates())
                {
                    model.AvailablePreconfiguredTemplates.Add(new SelectListItem
                    {
                        Text = preconfiguredTemplate,
                        Value = preconfiguredTemplate,
                        Selected = isFirstTemplate
                    });
                    
                    if (isFirstTemplate)
                    {
                        isFirstTemplate = false;
                    }
                }

                await PrepareAllowedTokensAsync(model);

                // Template types are listed without a special default item.
                await PrepareAvailableTemplateTypesAsync(model.AvailableTemplateTypes, false);

                // Customer role selection for ACL is filled using the entity name as the key.
                await _aclSupportedModelFactory.PrepareModelCustomerRolesAsync(model, nameof(PDFTemplate));

                // Passing false leaves out the special default item, so only real languages are
                // listed; stores below are filled the same way.
                await _baseAdminModelFactory.PrepareLanguagesAsync(model.AvailableLanguages, false);
                model.HideLanguagesList = model.AvailableLanguages.SelectionIsNotPossible();

                await _baseAdminModelFactory.PrepareStoresAsync(model.AvailableStores, false);
                model.HideStoresList = model.AvailableStores.SelectionIsNotPossible();

                // The format lists come last and read DateFormat and PhoneNumberFormat, which must
                // already be set on the model.
                await PrepareAvailableDateFormatsAsync(model);
                await PrepareAvailablePhoneNumberFormatsAsync(model);
            }

            return model;
        }
        /// <summary>
        /// Date formats
        /// </summary>
        private static readonly string[] DateFormats = { "dd MMMM, yyyy", "MM/dd/yyyy", "dd-MM-yyyy", "ddd, dd MMMM, yyyy", "ddd, dd MMMM yyyy hh:mm:ss tt", "dd.MM.yyyy", "yyyy-MM-dd", "yyyy-MMM-dd", "yyyy-dd-MM" };

        /// <summary>
        /// Phone number formats
        /// </summary>
        private static readonly string[] PhoneNumberFormats = { "+c (g) n", "+c (s) nnn-nn-nn", "(###) ###-####", "(###) ###-##-##", "###-###-##-##" };

        #endregion
    }
}
