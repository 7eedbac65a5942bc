/*
 * Admin search filter for the template list. It holds the chosen store, language and template
 * type, plus the dropdown options and flags for hiding each list.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models
{
    public record PDFTemplateSearchModel : BaseSearchModel
    {
        public PDFTemplateSearchModel()
        {
            // The option lists start empty rather than null.
            AvailableStores = new List<SelectListItem>();
            AvailableLanguages = new List<SelectListItem>();
            // The type filter defaults to Invoice, while the store and language ids default to 0.
            SearchTemplateTypeId = (int)TemplateType.Invoice;
        }

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Stores")]
        public int SearchStoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        public bool HideStoresList { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.Languages")]
        public int SearchLanguageId { get; set; }

        public IList<SelectListItem> AvailableLanguages { get; set; }

        public bool HideLanguagesList { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.List.TemplateType")]
        public int SearchTemplateTypeId { get; set; }

        #endregion        
    }
}
