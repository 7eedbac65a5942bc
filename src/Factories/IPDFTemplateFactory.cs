/*
 * Declares how the admin models for PDF templates are built: a search model, a paged list for a
 * search, and an edit model from a stored template.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using MelveVo.Plugin.Misc.PDFInvoice.Models;

namespace MelveVo.Plugin.Misc.PDFInvoice.Factories;

public interface IPDFTemplateFactory
{
    Task<PDFTemplateSearchModel> PreparePDFTemplateSearchModelAsync(PDFTemplateSearchModel searchModel);

    Task<PDFTemplateListModel> PreparePDFTemplateListModelAsync(PDFTemplateSearchModel searchModel);

    Task<PDFTemplateModel> PreparePDFTemplateModelAsync(PDFTemplateModel model,
        PDFTemplate pdfTemplate, bool excludeProperties = false);
}
