using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public class CustomFontService : ICustomFontService
{
    private readonly IRepository<CustomFont> _customFontRepository;
    private readonly IEventPublisher _eventPublisher;
    private readonly IStoreMappingService _storeMappingService;

    public CustomFontService(IRepository<CustomFont> customFontRepository,
        IEventPublisher eventPublisher,
        IStoreMappingService storeMappingService)
    {
        _customFontRepository = customFontRepository;
        _eventPublisher = eventPublisher;
        _storeMappingService = storeMappingService;
    }

    /// <summary>
    /// Gets active fonts for a specific store
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>List of active fonts</returns>
    public virtual async Task<IList<CustomFont>> GetAllActiveFontsAsync(int storeId = 0)
    {
        var fonts = _customFontRepository.Table.Where(f => f.IsActive);

        if (storeId > 0)
            fonts = await _storeMappingService.ApplyStoreMapping(fonts, storeId);

        return await fonts.ToListAsync();
    }

    /// <summary>
    /// Gets all fonts for a specific store
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>List of fonts</returns>
    public virtual async Task<IList<CustomFont>> GetAllFontsAsync(int storeId = 0)
    {
        var fonts = _customFontRepository.Table;

        if (storeId > 0)
            fonts = await _storeMappingService.ApplyStoreMapping(fonts, storeId);

        return await fonts.ToListAsync();
    }

    /// <summary>
    /// Gets font by identifier
    /// </summary>
    /// <param name="customFontId">Font identifier</param>
    /// <returns>Font</returns>
    public virtual async Task<CustomFont> GetCustomFontByIdAsync(int customFontId)
    {
        return await _customFontRepository.GetByIdAsync(customFontId);
    }

    /// <summary>
    /// Inserts a font
    /// </summary>
    /// <param name="customFont">Font</param>
    public virtual async Task InsertCustomFontAsync(CustomFont customFont)
    {
        await _customFontRepository.InsertAsync(customFont);
        await _eventPublisher.EntityInsertedAsync(customFont);
    }

    /// <summary>
    /// Updates a font
    /// </summary>
    /// <param name="customFont">Font</param>
    public virtual async Task UpdateCustomFontAsync(CustomFont customFont)
    {
        await _customFontRepository.UpdateAsync(customFont);
        await _eventPublisher.EntityUpdatedAsync(customFont);
    }

    /// <summary>
    /// Deletes a font
    /// </summary>
    /// <param name="customFont">Font</param>
    public virtual async Task DeleteCustomFontAsync(CustomFont customFont)
    {
        await _customFontRepository.DeleteAsync(customFont);
        await _eventPublisher.EntityDeletedAsync(customFont);
    }

    public virtual async Task<int> GetFontCountByStoreAsync(int storeId)
    {
        var fonts = _customFontRepository.Table;

        if (storeId > 0)
            fonts = await _storeMappingService.ApplyStoreMapping(fonts, storeId);

        return await fonts.CountAsync();
    }
}
