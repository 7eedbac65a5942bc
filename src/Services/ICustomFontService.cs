/*
 * Declares the custom-font data operations: listing all fonts or only active fonts with an
 * optional store argument, lookup by id, insert, update, delete and a per-store count.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public interface ICustomFontService
{
    Task<IList<CustomFont>> GetAllActiveFontsAsync(int storeId = 0);
    Task<IList<CustomFont>> GetAllFontsAsync(int storeId = 0);
    Task<CustomFont> GetCustomFontByIdAsync(int customFontId);
    Task InsertCustomFontAsync(CustomFont customFont);
    Task UpdateCustomFontAsync(CustomFont customFont);
    Task DeleteCustomFontAsync(CustomFont customFont);
    Task<int> GetFontCountByStoreAsync(int storeId);
}
