using System.Diagnostics;
using System.Text.Json;
using MelveVo.Plugin.Misc.PDFInvoice;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Nop.Core.Infrastructure;
using Nop.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFInvoice.Tests;

/// <summary>The host stand-in with the plug-in, on its own content root (a temporary folder) and database.</summary>
public sealed class Host : WebApplicationFactory<Program>
{
    public static readonly string Repo = FindRepo();
    private static readonly string _pluginBuild = Path.Combine(Repo, "stubs", "Nop.Web", "Plugins", "MelveVo.PDFInvoice");

    /// <summary>The folder that setup.sh filled for the host's stand-in of the download servers.</summary>
    public static readonly string Downloads = Path.Combine(Repo, "stubs", "Nop.Web", "Downloads");

    /// <summary>This run's folder of content roots, removed when the shared host stops.</summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "pdfinvoice-tests-" + Environment.ProcessId);

    public string Root { get; }
    public string PluginFolder => Path.Combine(Root, "Plugins", "MelveVo.PDFInvoice");

    /// <summary>A host on the given content root, or on a new one holding the plug-in's build output.</summary>
    public Host(string root = null)
    {
        //the plug-in's assembly is the one this project references, so the host and the tests share its types
        _ = typeof(PDFInvoicePlugin).Assembly;
        Root = root ?? NewRoot();
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PDFInvoice.sln")))
            dir = dir.Parent;
        return dir.FullName;
    }

    private static string NewRoot()
    {
        var root = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        Copy(_pluginBuild, Path.Combine(root, "Plugins", "MelveVo.PDFInvoice"));
        File.Copy(Path.Combine(Repo, "stubs", "Nop.Web", "appsettings.json"), Path.Combine(root, "appsettings.json"));
        return root;
    }

    //the views, templates, plugin.json and js/tinymce; not what earlier runs left (log, fonts, saved templates, downloads)
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(".cshtml") || name == "plugin.json" || from.Contains("InvoiceTemplates") || from.Contains("tinymce")
                || from.EndsWith("PreConfiguredTemplates") && name is "Simple.html" or "Full.html" or "Small.html")
                File.Copy(file, Path.Combine(to, name));
        }
        foreach (var dir in Directory.GetDirectories(from).Where(d => !Path.GetFileName(d).StartsWith("runtimes") && !Path.GetFileName(d).StartsWith("wkhtmltox")
                     && Path.GetFileName(d) is not ("temp" or "Styles")))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(Root).UseSetting("Downloads:Folder", Downloads);

    /// <summary>A client as the admin's browser: cookies kept (notifications), redirects not followed.</summary>
    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Makes this host the one that the static engine context and plug-in manager serve.</summary>
    public void Activate()
    {
        EngineContext.Current.ServiceProvider = Services;
        PluginManager.Load(Root);
    }

    public void Stop()
    {
        Dispose();
        SqliteConnection.ClearAllPools();
    }

    #region Database

    private SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return command;
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection($"Data Source={Path.Combine(Root, "App_Data", "nop.db")};Pooling=False");
        connection.Open();
        return connection;
    }

    /// <summary>Runs a query with $0, $1... parameters; the first column of each row.</summary>
    public List<object> Column(string sql, params object[] args)
    {
        using var connection = Open();
        using var reader = Command(connection, sql, args).ExecuteReader();
        var values = new List<object>();
        while (reader.Read())
            values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
        return values;
    }

    public object Scalar(string sql, params object[] args) => Column(sql, args).FirstOrDefault();

    public int Execute(string sql, params object[] args)
    {
        using var connection = Open();
        return Command(connection, sql, args).ExecuteNonQuery();
    }

    #endregion
}

/// <summary>The host most tests share; started once.</summary>
public sealed class SharedHost : IDisposable
{
    public Host Host { get; } = new();

    public SharedHost() => _ = Host.Services;

    public void Dispose()
    {
        Host.Stop();
        Directory.Delete(Host.Folder, true);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<SharedHost> { }

/// <summary>Requests as the admin's browser sends them, and reading their answers.</summary>
public static class Http
{
    public static Task<HttpResponseMessage> PostAsync(this HttpClient client, string url, params (string Name, string Value)[] fields) =>
        client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));

    public static async Task<HttpResponseMessage> UploadAsync(this HttpClient client, string url, string field, string fileName, byte[] bytes, params (string Name, string Value)[] fields)
    {
        var content = new MultipartFormDataContent { { new ByteArrayContent(bytes), field, fileName } };
        foreach (var (name, value) in fields)
            content.Add(new StringContent(value), name);
        return await client.PostAsync(url, content);
    }

    /// <summary>The page the answer redirects to, read with the same client (so its notifications show).</summary>
    public static async Task<string> FollowAsync(this HttpClient client, HttpResponseMessage response)
    {
        Assert.Equal(302, (int)response.StatusCode);
        return await client.GetStringAsync(response.Headers.Location);
    }

    public static async Task<JsonElement> JsonAsync(this HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>The text of a PDF, read by pdftotext.</summary>
    public static async Task<string> PdfTextAsync(this HttpResponseMessage response)
    {
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, await response.Content.ReadAsByteArrayAsync());
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{file}\" -") { RedirectStandardOutput = true });
        var text = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        File.Delete(file);
        return text;
    }
}
