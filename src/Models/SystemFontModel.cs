using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models
{

    /// <summary>
    /// Represents a system font model
    /// </summary>
    public record SystemFontModel : BaseNopModel
    {
        /// <summary>
        /// Gets or sets the font name
        /// </summary>
        public string FontName { get; set; }
        /// <summary>
        /// Gets or sets the font family name
        /// </summary>
        public string FontFamily { get; set; }
        /// <summary>
        /// Gets or sets the font format for TinyMCE editor
        /// </summary>
        public string TinyMCEFormat { get; set; }
    }
}
