/*
 * Stores and lists PDF templates through a repository, filtering listings by publication, template
 * type, language and store and returning them newest first in pages. Insert and update pass
 * non-blank HTML through TemplateHtmlParser.NormalizeHtml before writing. Insert, update and
 * delete each publish their entity event only after the repository call completes, so a write that
 * throws raises no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

/// <summary>
/// PDF template service
/// </summary>
public class PDFTemplateService : IPDFTemplateService
{
    private readonly IRepository<PDFTemplate> _pdfTemplateRepository;
    private readonly IEventPublisher _eventPublisher;
    private readonly IAclService _aclService;

    /// <summary>
    /// Constructor
    /// </summary>
    public PDFTemplateService(
        IRepository<PDFTemplate> pdfTemplateRepository,
        IEventPublisher eventPublisher,
        IAclService aclService)
    {
        _pdfTemplateRepository = pdfTemplateRepository;
        _eventPublisher = eventPublisher;
        _aclService = aclService;
    }

    /// <summary>
    /// Gets all pdf templates.
    /// </summary>
    public virtual async Task<IPagedList<PDFTemplate>> GetAllPDFTemplatesAsync(List<int> pdfTypeIds = null, int storeId = 0,
        int languageId = 0, int pageIndex = 0, int pageSize = int.MaxValue - 1,
        bool showHidden = false)
    {
        // An explicit int.MaxValue is turned into the default, int.MaxValue - 1, so both values
        // mean one page holding every match.
        if (pageSize == int.MaxValue)
        {
            pageSize = int.MaxValue - 1;
        }
        
        // The filters below are combined with AND on one query that is not run until the paging
        // call.
        var query = _pdfTemplateRepository.Table;

        if (!showHidden)
        {
            query = query.Where(x => x.Published);
        }

        // A null or empty list applies no type filter; otherwise any listed TemplateTypeId
        // matches.
        if (pdfTypeIds != null && pdfTypeIds.Any())
        {
            query = query.Where(x => pdfTypeIds.Contains(x.TemplateTypeId));
        }

        // Zero or a negative value means any language; the store filter below follows the same
        // rule.
        if (languageId > 0)
        {
            query = query.Where(x => x.LanguageId == languageId);
        }

        if (storeId > 0)
        {
            query = query.Where(x => x.StoreId == storeId);
        }

        // Sorting by descending Id before paging keeps pages stable, with the highest Id first.
        return await query.OrderByDescending(x => x.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Insert pdf template.
    /// </summary>
    public virtual async Task InsertPDFTemplateAsync(PDFTemplate pdfTemplate)
    {
        if (pdfTemplate == null)
        {
            throw new ArgumentNullException(nameof(pdfTemplate));
        }

        // Null, empty or whitespace-only HTML is stored unchanged instead of being normalized.
        if (!string.IsNullOrWhiteSpace(pdfTemplate.HtmlTemplate))
        {
            pdfTemplate.HtmlTemplate = TemplateHtmlParser.NormalizeHtml(pdfTemplate.HtmlTemplate);
        }

        await _pdfTemplateRepository.InsertAsync(pdfTemplate);

        //event notification
        await _eventPublisher.EntityInsertedAsync(pdfTemplate);
    }

    /// <summary>
    /// Get pdf template by identifier.
    /// </summary>
    /// <returns>PDFTemplate</returns>
    public virtual async Task<PDFTemplate> GetPDFTemplateByIdAsync(int pdfTemplateId)
    {
        // An Id of 0 returns null without a repository lookup.
        if (pdfTemplateId == 0)
            return null;

        return await _pdfTemplateRepository.GetByIdAsync(pdfTemplateId);
    }

    /// <summary>
    /// Update pdf template.
    /// </summary>
    public virtual async Task UpdatePDFTemplateAsync(PDFTemplate pdfTemplate)
    {
        if (pdfTemplate == null)
        {
            throw new ArgumentNullException(nameof(pdfTemplate));
        }

        // Normalizing again here means edited HTML is stored in the same form as inserted HTML.
        if (!string.IsNullOrWhiteSpace(pdfTemplate.HtmlTemplate))
        {
            pdfTemplate.HtmlTemplate = TemplateHtmlParser.NormalizeHtml(pdfTemplate.HtmlTemplate);
        }

        await _pdfTemplateRepository.UpdateAsync(pdfTemplate);

        //event notification
        await _eventPublisher.EntityUpdatedAsync(pdfTemplate);
    }

    /// <summary>
    /// Delete pdf template.
    /// </summary>
    public virtual async Task DeletePDFTemplateAsync(PDFTemplate pdfTemplate)
    {
        if (pdfTemplate == null)
        {
            throw new ArgumentNullException(nameof(pdfTemplate));
        }

        // The event is raised after the delete, so handlers receive an entity that the repository
        // no longer holds.
        await _pdfTemplateRepository.DeleteAsync(pdfTemplate);

        //event notification
        await _eventPublisher.EntityDeletedAsync(pdfTemplate);
    }
}
