// Stands in for the DinkToPdf library (a wrapper of wkhtmltopdf's native library):
// the document, settings and event types it offers; the work is done by running the wkhtmltopdf command.

namespace DinkToPdf.Contracts
{
    /// <summary>Converts a document to PDF.</summary>
    public interface IConverter
    {
        /// <summary>Raised for each warning the converter prints.</summary>
        event EventHandler<EventDefinitions.WarningArgs> Warning;

        /// <summary>Raised when a conversion fails.</summary>
        event EventHandler<EventDefinitions.ErrorArgs> Error;

        /// <summary>Converts the document; returns the PDF's bytes (empty when Out is set or on failure).</summary>
        byte[] Convert(IDocument document);
    }

    /// <summary>A document to convert.</summary>
    public interface IDocument
    {
    }

    /// <summary>Where the converter lives.</summary>
    public interface ITools
    {
        /// <summary>Path (or name on PATH) of the wkhtmltopdf command.</summary>
        string Path { get; }
    }
}

namespace DinkToPdf.EventDefinitions
{
    using DinkToPdf.Contracts;

    /// <summary>A warning printed during a conversion.</summary>
    public class WarningArgs : EventArgs
    {
        public IDocument Document { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Why a conversion failed.</summary>
    public class ErrorArgs : EventArgs
    {
        public IDocument Document { get; set; }
        public string Message { get; set; }
    }
}

namespace DinkToPdf
{
    using DinkToPdf.Contracts;

    public enum ColorMode { Color, Grayscale }

    public enum Orientation { Portrait, Landscape }

    public enum PaperKind { A4, Letter }

    /// <summary>An HTML to PDF document: global settings and one page object per entry.</summary>
    public class HtmlToPdfDocument : IDocument
    {
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    public class GlobalSettings
    {
        public ColorMode? ColorMode { get; set; }
        public Orientation? Orientation { get; set; }
        public PaperKind? PaperSize { get; set; }
        public MarginSettings Margins { get; set; }
        public string DocumentTitle { get; set; }

        /// <summary>File to write the PDF to; null returns the bytes.</summary>
        public string Out { get; set; }
    }

    /// <summary>Page margins in millimetres.</summary>
    public class MarginSettings
    {
        public double? Top { get; set; }
        public double? Bottom { get; set; }
        public double? Left { get; set; }
        public double? Right { get; set; }
    }

    public class ObjectSettings
    {
        public string HtmlContent { get; set; }
        public WebSettings WebSettings { get; set; }
        public LoadSettings LoadSettings { get; set; }
        public HeaderSettings HeaderSettings { get; set; }
        public FooterSettings FooterSettings { get; set; }
    }

    public class WebSettings
    {
        public string DefaultEncoding { get; set; }
        public bool? EnableJavascript { get; set; }
        public bool? LoadImages { get; set; }
        public bool? PrintMediaType { get; set; }
    }

    public class LoadSettings
    {
        public bool? BlockLocalFileAccess { get; set; }
    }

    public class HeaderSettings
    {
        public string HtmUrl { get; set; }
        public double? Spacing { get; set; }
    }

    public class FooterSettings
    {
        public string HtmUrl { get; set; }
        public double? Spacing { get; set; }
    }
}
