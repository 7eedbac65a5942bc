// Stand-in for the nopCommerce host's Nop.Core.Infrastructure: the engine that resolves services,
// the file provider and the start-up interface that plug-ins implement.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure
{
    /// <summary>Resolves services from the current request's scope, a scope the host opened, or the root.</summary>
    public class EngineContext
    {
        private static readonly AsyncLocal<IServiceProvider> _hostScope = new();
        private static readonly HttpContextAccessor _httpContextAccessor = new();

        public static EngineContext Current { get; } = new();

        /// <summary>The root service provider, set by the host when it starts.</summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Opens a scope that Resolve uses on this async flow until it is disposed.</summary>
        public IDisposable BeginScope()
        {
            var scope = ServiceProvider.CreateScope();
            _hostScope.Value = scope.ServiceProvider;
            return new HostScope(scope);
        }

        private sealed class HostScope(IServiceScope scope) : IDisposable
        {
            public void Dispose()
            {
                _hostScope.Value = null;
                scope.Dispose();
            }
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var provider = _httpContextAccessor.HttpContext?.RequestServices ?? _hostScope.Value ?? ServiceProvider;
            return provider.GetRequiredService(type);
        }
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        string Combine(params string[] paths);
        string GetAbsolutePath(params string[] paths);
        bool FileExists(string filePath);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteFile(string filePath);
        void DeleteDirectory(string path);
        void FileCopy(string sourceFileName, string destFileName, bool overwrite = false);
        long FileLength(string path);
        string GetFileName(string path);
        string GetFileNameWithoutExtension(string filePath);
        string GetDirectoryName(string path);
        string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        Task<string> ReadAllTextAsync(string path, Encoding encoding);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task WriteAllTextAsync(string path, string contents, Encoding encoding);
        Task WriteAllBytesAsync(string filePath, byte[] bytes);
    }

    /// <summary>File provider rooted at the host's content root; '/' and '\' both separate.</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string contentRoot) => _root = contentRoot;

        private static string Normalize(string path) => path?.Replace('\\', '/');

        public string MapPath(string path)
        {
            path = Normalize(path).TrimStart('~').TrimStart('/');
            return Path.Combine(_root, path);
        }

        public string Combine(params string[] paths) => Path.Combine(paths.Select(Normalize).ToArray());
        public string GetAbsolutePath(params string[] paths) => Path.Combine(_root, Combine(paths).TrimStart('/'));
        public bool FileExists(string filePath) => File.Exists(Normalize(filePath));
        public bool DirectoryExists(string path) => Directory.Exists(Normalize(path));
        public void CreateDirectory(string path) => Directory.CreateDirectory(Normalize(path));
        public void DeleteFile(string filePath) => File.Delete(Normalize(filePath));
        public void DeleteDirectory(string path) => Directory.Delete(Normalize(path), true);
        public void FileCopy(string sourceFileName, string destFileName, bool overwrite = false) => File.Copy(Normalize(sourceFileName), Normalize(destFileName), overwrite);
        public long FileLength(string path) => new FileInfo(Normalize(path)).Length;
        public string GetFileName(string path) => Path.GetFileName(Normalize(path));
        public string GetFileNameWithoutExtension(string filePath) => Path.GetFileNameWithoutExtension(Normalize(filePath));
        public string GetDirectoryName(string path) => Path.GetDirectoryName(Normalize(path));

        public string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
            EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly).ToArray();

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true) =>
            Directory.EnumerateFiles(Normalize(directoryPath), string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(Normalize(path), encoding);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(Normalize(filePath));
        public Task WriteAllTextAsync(string path, string contents, Encoding encoding) => File.WriteAllTextAsync(Normalize(path), contents, encoding);
        public Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(Normalize(filePath), bytes);
    }
}
