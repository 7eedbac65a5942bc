using Nop.Core;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.PDFInvoice
{
    public class PDFInvoiceSettings : ISettings 
    {

        public bool Enabled { get; set; }
        /// <summary>
        /// показывать отладочную информацию
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// серийный номер активации Плагина
        /// </summary>
        public string SerialNumber { get; set; }

        public int LogoPictureId { get; set; }
        public int Version { get; set; }
    }
}
