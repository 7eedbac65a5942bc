using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

/// <summary>
/// Inlines the store's local images into the HTML as data URIs (the PDF renderer blocks local file access)
/// </summary>
public static class PdfImageInliner
{
    #region Fields

    private const string IMAGES_PATH_SEGMENT = "/images/";

    //an img tag, quoted attribute values may hold '>'
    private static readonly Regex _imgTagRegex = new("<img\\b(?:[^>\"']|\"[^\"]*\"|'[^']*')*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    //the src attribute (not data-src) and its value in double quotes, single quotes or none
    private static readonly Regex _srcRegex = new("(?<=\\s)src\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value>[^\\s\"'>]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Dictionary<string, string> _mimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
        [".ico"] = "image/x-icon"
    };

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the local file of an image URL: the URL is on one of the store's hosts (or relative),
    /// its path holds /images/ and the file lies under the local images folder
    /// </summary>
    /// <returns>Full file path, or null when the image is not a local one</returns>
    private static string GetLocalImagePath(string src, HashSet<string> storeHosts, string localImagesPath)
    {
        if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(localImagesPath))
            return null;

        Uri uri;
        if (src.StartsWith("//", StringComparison.Ordinal))
        {
            //protocol-relative URL
            if (!Uri.TryCreate("http:" + src, UriKind.Absolute, out uri))
                return null;
        }
        else if (Regex.IsMatch(src, "^[a-zA-Z][a-zA-Z0-9+.-]*:"))
        {
            //absolute URL: only http(s) on one of the store's hosts
            if (!Uri.TryCreate(src, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
        }
        else
        {
            //relative URL: on the store itself
            if (!Uri.TryCreate(new Uri("http://relative.invalid/"), src, out uri))
                return null;
        }

        if (uri.Host != "relative.invalid" && storeHosts?.Contains(uri.Host) != true && storeHosts?.Contains(uri.Authority) != true)
            return null;

        var path = uri.AbsolutePath;
        var imagesIndex = path.IndexOf(IMAGES_PATH_SEGMENT, StringComparison.OrdinalIgnoreCase);
        if (imagesIndex < 0)
            return null;

        var relativePath = Uri.UnescapeDataString(path[(imagesIndex + IMAGES_PATH_SEGMENT.Length)..]).Replace('\\', '/');
        if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            return null;

        var root = Path.GetFullPath(localImagesPath);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;

        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        return fullPath.StartsWith(root, comparison) ? fullPath : null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Replaces the src of each local image with a data URI; every other image and the rest of the HTML stay as they are
    /// </summary>
    /// <param name="html">HTML</param>
    /// <param name="storeHosts">Hosts of the stores</param>
    /// <param name="fileProvider">File provider</param>
    /// <param name="localImagesPath">Physical folder of the images (images/ in the URLs)</param>
    /// <returns>A task that represents the asynchronous operation; the task result contains the HTML</returns>
    public static async Task<string> InlineLocalImagesAsync(string html, HashSet<string> storeHosts, INopFileProvider fileProvider, string localImagesPath)
    {
        if (string.IsNullOrEmpty(html))
            return html;

        var result = new StringBuilder(html.Length);
        var dataUris = new Dictionary<string, string>(StringComparer.Ordinal);
        var position = 0;

        foreach (Match tag in _imgTagRegex.Matches(html))
        {
            var src = _srcRegex.Match(tag.Value);
            if (!src.Success)
                continue;

            var value = src.Groups["value"];
            var filePath = GetLocalImagePath(WebUtility.HtmlDecode(value.Value).Trim(), storeHosts, localImagesPath);
            if (filePath == null || !_mimeTypes.TryGetValue(Path.GetExtension(filePath), out var mimeType))
                continue;

            if (!dataUris.TryGetValue(filePath, out var dataUri))
            {
                if (!fileProvider.FileExists(filePath))
                    continue;

                dataUri = $"data:{mimeType};base64,{Convert.ToBase64String(await fileProvider.ReadAllBytesAsync(filePath))}";
                dataUris[filePath] = dataUri;
            }

            //copy up to the value, write the data URI (quoted when the value was not), go on after the value
            var valueStart = tag.Index + value.Index;
            var quoted = valueStart > 0 && (html[valueStart - 1] == '"' || html[valueStart - 1] == '\'');
            result.Append(html, position, valueStart - position);
            result.Append(quoted ? dataUri : "\"" + dataUri + "\"");
            position = valueStart + value.Length;
        }

        result.Append(html, position, html.Length - position);
        return result.ToString();
    }

    #endregion
}
