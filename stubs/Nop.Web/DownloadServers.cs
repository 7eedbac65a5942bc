// Stand-in for the download servers of the plug-in's libraries (TinyMCE's and the wkhtmltox zip's host),
// which these machines can't reach: the host's default HTTP client answers a request for a host listed
// under Downloads:Hosts in appsettings with the file <Downloads:Folder>/<host>/<path>, or 404 when there
// is none, without a network round trip. setup.sh fills the folder. Every other request goes out as usual.
using System.Net;

namespace Nop.Web;

public class DownloadServers : DelegatingHandler
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _environment;

    public DownloadServers(IConfiguration configuration, IWebHostEnvironment environment)
    {
        _configuration = configuration;
        _environment = environment;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var host = request.RequestUri.Host;
        if (!_configuration.GetSection("Downloads:Hosts").Get<string[]>().Contains(host, StringComparer.OrdinalIgnoreCase))
            return base.SendAsync(request, cancellationToken);

        var file = Path.Combine(_environment.ContentRootPath, _configuration["Downloads:Folder"], host, Uri.UnescapeDataString(request.RequestUri.AbsolutePath).TrimStart('/'));
        var response = new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        if (File.Exists(file))
        {
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ByteArrayContent(File.ReadAllBytes(file));
        }
        return Task.FromResult(response);
    }
}
