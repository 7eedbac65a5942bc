/*
 * Holds the admin form state for one PDF template, as a record that inherits the entity model's
 * base members. Each chosen value is paired with a list of options for its dropdown: template
 * type, language, store, date format, phone number format, preconfigured template and customer
 * roles. The selection is a plain id or string that binds back when the form is posted. The other
 * fields carry the template text and the token lists it may use.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models
{
    /// <summary>
    /// Represents a PDF template model
    /// </summary>
    public record PDFTemplateModel : BaseNopEntityModel, IAclSupportedModel
    {
        #region Properties

        /// <summary>
        /// Numeric id that binds to the option picked from AvailableTemplateTypes; the list itself
        /// is not posted back, so it must be refilled before the form is shown again.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.TemplateType")]
        public int TemplateTypeId { get; set; }

        /// <summary>
        /// Every option list starts empty rather than null, so a view can enumerate it even when
        /// nothing was loaded.
        /// </summary>
        public IList<SelectListItem> AvailableTemplateTypes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Language")]
        public int LanguageId { get; set; }

        public IList<SelectListItem> AvailableLanguages { get; set; } = new List<SelectListItem>();

        public bool HideLanguagesList { get; set; }

        /// <summary>
        /// Text beside LanguageId with no display resource; nothing here keeps it in step with the
        /// id.
        /// </summary>
        public string Language { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Store")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();

        public bool HideStoresList { get; set; }

        public string Store { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Name")]
        public string Name { get; set; }

        /// <summary>
        /// Kept as a string because it is chosen from AvailableDateFormats, and SelectListItem
        /// values are strings.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.DateFormat")]
        public string DateFormat { get; set; }

        public IList<SelectListItem> AvailableDateFormats { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.PhoneNumberFormat")]
        public string PhoneNumberFormat { get; set; }

        public IList<SelectListItem> AvailablePhoneNumberFormats { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Published")]
        public bool Published { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.HtmlTemplate")]
        public string HtmlTemplate { get; set; }

        /// <summary>
        /// Unlike HtmlTemplate, this has no display resource attribute.
        /// </summary>
        public string BodyAttributes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AdminComment")]
        public string AdminComment { get; set; }

        /// <summary>
        /// The MultiSelect UI hint picks the editor template; an empty list means no roles are
        /// selected.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AclCustomerRoles")]
        [UIHint("MultiSelect")]
        public IList<int> SelectedCustomerRoleIds { get; set; } = new List<int>();

        public IList<SelectListItem> AvailableCustomerRoles { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Plain strings rather than lists; the format is not fixed here.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedTokens")]
        public string AllowedTokens { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedOrderSummaryTokens")]
        public string AllowedOrderSummaryTokens { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.AllowedOrderItemTokens")]
        public string AllowedOrderItemTokens { get; set; }

        /// <summary>
        /// Chosen from AvailablePreconfiguredTemplates, which is the last option list in the
        /// record.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.PreconfiguredTemplate")]
        public string PreconfiguredTemplate { get; set; }

        public IList<SelectListItem> AvailablePreconfiguredTemplates { get; set; } = new List<SelectListItem>();

        #endregion
    }
}
