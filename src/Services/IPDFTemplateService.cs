/*
 * Declares how PDF templates are stored: a paged listing with filters, plus lookup by id, insert,
 * update and delete.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public interface IPDFTemplateService
{
    /// <summary>
    /// The defaults ask for page 0 with a page size of int.MaxValue - 1, so a caller that passes no
    /// paging gets one large page.
    /// </summary>
    Task<IPagedList<PDFTemplate>> GetAllPDFTemplatesAsync(List<int> pdfTypeIds = null,
        int storeId = 0, int languageId = 0, int pageIndex = 0, int pageSize = int.MaxValue - 1,
        bool showHidden = false);

    Task InsertPDFTemplateAsync(PDFTemplate pdfTemplate);

    Task<PDFTemplate> GetPDFTemplateByIdAsync(int pdfTemplateId);

    Task UpdatePDFTemplateAsync(PDFTemplate pdfTemplate);

    Task DeletePDFTemplateAsync(PDFTemplate pdfTemplate);
}
