// Stands in for the DinkToPdf library (a wrapper of wkhtmltopdf's native library):
// converts by running the wkhtmltopdf command, one conversion at a time.

using System.Diagnostics;
using System.Globalization;
using DinkToPdf.Contracts;
using DinkToPdf.EventDefinitions;

namespace DinkToPdf
{
    /// <summary>Names the wkhtmltopdf command.</summary>
    public class PdfTools : ITools
    {
        public string Path { get; } = "wkhtmltopdf";
    }

    /// <summary>Runs wkhtmltopdf for a document; one conversion at a time.</summary>
    public class SynchronizedConverter : IConverter
    {
        private readonly ITools _tools;
        private readonly object _lock = new object();

        public SynchronizedConverter(ITools tools)
        {
            _tools = tools;
        }

        public event EventHandler<WarningArgs> Warning;

        public event EventHandler<ErrorArgs> Error;

        public byte[] Convert(IDocument document)
        {
            lock (_lock)
            {
                var dir = Directory.CreateTempSubdirectory("dinktopdf-").FullName;
                try
                {
                    var doc = (HtmlToPdfDocument)document;
                    var output = System.IO.Path.Combine(dir, "out.pdf");
                    var start = new ProcessStartInfo(_tools.Path) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                    AddGlobalArguments(start.ArgumentList, doc.GlobalSettings);
                    for (var i = 0; i < doc.Objects.Count; i++)
                    {
                        var input = System.IO.Path.Combine(dir, $"page{i}.html");
                        File.WriteAllText(input, doc.Objects[i].HtmlContent ?? string.Empty);
                        start.ArgumentList.Add("page");
                        start.ArgumentList.Add(input);
                        AddPageArguments(start.ArgumentList, doc.Objects[i]);
                    }
                    start.ArgumentList.Add(output);

                    using var process = Process.Start(start);
                    var stdout = process.StandardOutput.ReadToEndAsync();
                    var messages = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    stdout.Wait();

                    if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    {
                        Error?.Invoke(this, new ErrorArgs { Document = document, Message = $"wkhtmltopdf exited with code {process.ExitCode}: {messages.Trim()}" });
                        return Array.Empty<byte>();
                    }

                    // Debian's build prints "... will be ignored." notices back to back, without line breaks
                    foreach (var line in messages.Replace("ignored.", "ignored." + Environment.NewLine).Split('\n', '\r'))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            Warning?.Invoke(this, new WarningArgs { Document = document, Message = line.Trim() });
                    }

                    if (doc.GlobalSettings?.Out == null)
                        return File.ReadAllBytes(output);

                    File.Copy(output, doc.GlobalSettings.Out, true);
                    return Array.Empty<byte>();
                }
                catch (Exception ex)
                {
                    Error?.Invoke(this, new ErrorArgs { Document = document, Message = ex.Message });
                    return Array.Empty<byte>();
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        private static void AddGlobalArguments(IList<string> args, GlobalSettings settings)
        {
            args.Add("--quiet");
            if (settings == null)
                return;
            if (settings.ColorMode == ColorMode.Grayscale)
                args.Add("--grayscale");
            if (settings.Orientation != null)
                Add(args, "--orientation", settings.Orientation.ToString());
            if (settings.PaperSize != null)
                Add(args, "--page-size", settings.PaperSize.ToString());
            if (settings.Margins != null)
            {
                AddMillimetres(args, "--margin-top", settings.Margins.Top);
                AddMillimetres(args, "--margin-bottom", settings.Margins.Bottom);
                AddMillimetres(args, "--margin-left", settings.Margins.Left);
                AddMillimetres(args, "--margin-right", settings.Margins.Right);
            }
            if (settings.DocumentTitle != null)
                Add(args, "--title", settings.DocumentTitle);
        }

        private static void AddPageArguments(IList<string> args, ObjectSettings settings)
        {
            var web = settings.WebSettings;
            if (web?.DefaultEncoding != null)
                Add(args, "--encoding", web.DefaultEncoding);
            if (web?.EnableJavascript != null)
                args.Add(web.EnableJavascript.Value ? "--enable-javascript" : "--disable-javascript");
            if (web?.LoadImages != null)
                args.Add(web.LoadImages.Value ? "--images" : "--no-images");
            if (web?.PrintMediaType != null)
                args.Add(web.PrintMediaType.Value ? "--print-media-type" : "--no-print-media-type");

            var blockLocal = settings.LoadSettings?.BlockLocalFileAccess;
            if (blockLocal != null)
                args.Add(blockLocal.Value ? "--disable-local-file-access" : "--enable-local-file-access");

            AddHeaderFooter(args, "header", settings.HeaderSettings?.HtmUrl, settings.HeaderSettings?.Spacing, blockLocal == true);
            AddHeaderFooter(args, "footer", settings.FooterSettings?.HtmUrl, settings.FooterSettings?.Spacing, blockLocal == true);
        }

        private static void AddHeaderFooter(IList<string> args, string part, string url, double? spacing, bool blockLocal)
        {
            if (url != null)
            {
                Add(args, $"--{part}-html", url);
                // the header/footer file is local: let it through when local file access is blocked
                if (blockLocal && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                    Add(args, "--allow", System.IO.Path.GetDirectoryName(uri.LocalPath));
            }
            if (spacing != null)
                Add(args, $"--{part}-spacing", spacing.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static void AddMillimetres(IList<string> args, string name, double? value)
        {
            if (value != null)
                Add(args, name, value.Value.ToString(CultureInfo.InvariantCulture) + "mm");
        }

        private static void Add(IList<string> args, string name, string value)
        {
            args.Add(name);
            args.Add(value);
        }
    }
}
