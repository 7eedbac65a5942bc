using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models
{
    /// <summary>
    /// Represents a PDF template list model
    /// </summary>
    public record PDFTemplateListModel : BasePagedListModel<PDFTemplateModel>
    {
    }
}
