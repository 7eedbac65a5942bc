using System;
using Nop.Core;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.PDFInvoice.Domain;

public class CustomFont : BaseEntity, IStoreMappingSupported
{
    /// <summary>
    /// Gets or sets the font name (display name)
    /// </summary>
    public string FontName { get; set; }

    /// <summary>
    /// Gets or sets the font family (e.g., "CustomFont-Regular")
    /// </summary>
    public string FontFamily { get; set; }

    /// <summary>
    /// Gets or sets the original file name
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the font file content in Base64
    /// </summary>
    public string Base64Content { get; set; }

    /// <summary>
    /// Gets or sets the font weight (normal, bold, 100-900)
    /// </summary>
    public string FontWeight { get; set; }

    /// <summary>
    /// Gets or sets the font style (normal, italic, oblique)
    /// </summary>
    public string FontStyle { get; set; }

    /// <summary>
    /// Gets or sets the font file size in bytes
    /// </summary>
    public int FileSize { get; set; }

    /// <summary>
    /// Gets or sets whether this font is active
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the upload date
    /// </summary>
    public DateTime UploadedOnUtc { get; set; }

    /// <summary>
    /// Gets or sets whether limited to stores
    /// </summary>
    public bool LimitedToStores { get; set; }
}
