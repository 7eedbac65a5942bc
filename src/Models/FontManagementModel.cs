using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models;

/// <summary>
/// Represents a font management model.
/// </summary>
public record FontManagementModel : BaseNopModel
{
    #region Constructors

    public FontManagementModel()
    {
        CustomFonts = new List<CustomFontModel>();
        SystemFonts = new List<SystemFontModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the list of custom fonts.
    /// </summary>
    public IList<CustomFontModel> CustomFonts { get; set; }

    /// <summary>
    /// Gets or sets the list of built-in system fonts.
    /// </summary>
    public IList<SystemFontModel> SystemFonts { get; set; }

    /// <summary>
    /// Gets or sets the maximum font size in MB.
    /// </summary>
    public int MaxFontSizeMB { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of fonts per store.
    /// </summary>
    public int MaxFontsPerStore { get; set; }

    /// <summary>
    /// Gets or sets the current font count for the store.
    /// </summary>
    public int CurrentFontCount { get; set; }

    /// <summary>
    /// Gets or sets the allowed file extensions.
    /// </summary>
    public string AllowedExtensions { get; set; }

    #endregion
}

/// <summary>
/// Represents a custom font model.
/// </summary>
public record CustomFontModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the font name.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontName")]
    public string FontName { get; set; }

    /// <summary>
    /// Gets or sets the font family.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontFamily")]
    public string FontFamily { get; set; }

    /// <summary>
    /// Gets or sets the file name.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FileName")]
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the font weight.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontWeight")]
    public string FontWeight { get; set; }

    /// <summary>
    /// Gets or sets the font style.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FontStyle")]
    public string FontStyle { get; set; }

    /// <summary>
    /// Gets or sets the file size (formatted).
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.FileSize")]
    public string FileSizeFormatted { get; set; }

    /// <summary>
    /// Gets or sets whether the font is active.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.IsActive")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets when the font was uploaded.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.CustomFont.Fields.UploadedOn")]
    public System.DateTime UploadedOnUtc { get; set; }

    #region TinyMCE Integration

    /// <summary>
    /// Gets or sets the formatted font declaration for TinyMCE font family dropdown.
    /// </summary>
    public string TinyMCEFontDeclaration { get; set; }

    #endregion

    #endregion
}
