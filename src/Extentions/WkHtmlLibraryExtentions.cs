using Nop.Core.Http;
using Nop.Core.Infrastructure;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PDFInvoice.Extentions
{
    /// <summary>
    /// Places the wkhtmltox native library in the plug-in's folder
    /// </summary>
    public static class WkHtmlLibraryExtentions
    {
        #region Constants

        private const string LibraryFolderName = "wkhtmltox";
        private const string ShadowCopyFolderName = "wkhtmltox_shadow";
        private const string DownloadBaseUrl = "https://github.com/wkhtmltopdf/packaging/releases/download/0.12.6-1/";
        private const string LinuxZipFileName = "wkhtmltox-0.12.6-1.linux.zip";
        private const string MacZipFileName = "wkhtmltox-0.12.6-1.macos.zip";
        private const string WindowsZipFileName = "wkhtmltox-0.12.6-1.windows.zip";
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(30);

        #endregion

        #region Utilities

        private static string GetLibraryFileName()
        {
            if (OperatingSystem.IsWindows())
                return "wkhtmltox.dll";

            return OperatingSystem.IsMacOS() ? "libwkhtmltox.dylib" : "libwkhtmltox.so";
        }

        private static string GetZipFileName()
        {
            if (OperatingSystem.IsWindows())
                return WindowsZipFileName;

            return OperatingSystem.IsMacOS() ? MacZipFileName : LinuxZipFileName;
        }

        #endregion

        #region general methods

        /// <summary>
        /// Gets the path of the native library for this OS inside the plug-in's folder
        /// </summary>
        public static string GetDllFilePath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.Combine(fileProvider.MapPath(PluginDefaults.Folder), LibraryFolderName, GetLibraryFileName());
        }

        /// <summary>
        /// Gets the folder where a new library waits for the next start when the one in place is in use
        /// </summary>
        public static string GetShadowCopyFolder()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.Combine(fileProvider.MapPath(PluginDefaults.Folder), ShadowCopyFolderName);
        }

        /// <summary>
        /// Gets the path of the library's shadow copy
        /// </summary>
        public static string GetShadowCopyDllPath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.Combine(GetShadowCopyFolder(), GetLibraryFileName());
        }

        /// <summary>
        /// Makes the file readable and executable for all (755) on Unix; does nothing on Windows
        /// </summary>
        /// <param name="path">File path</param>
        public static void EnsureExecutablePermissions(string path)
        {
            if (OperatingSystem.IsWindows())
                return;

            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }

        /// <summary>
        /// Checks that a zip entry lands inside the folder (no absolute path, no ".." traversal)
        /// </summary>
        /// <param name="folder">Extraction folder</param>
        /// <param name="entryName">Entry's full name inside the archive</param>
        /// <returns>True when the entry stays inside the folder</returns>
        public static bool ValidateZipEntryPath(string folder, string entryName)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(entryName))
                return false;

            //callers treat both slashes as separators
            var normalizedName = entryName.Replace('\\', '/');
            if (Path.IsPathRooted(normalizedName))
                return false;

            var root = Path.GetFullPath(folder);
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(Path.Combine(root, normalizedName));
            var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            return fullPath.StartsWith(root, comparison) && fullPath.Length > root.Length;
        }

        #endregion

        /// <summary>
        /// Ensures that the native library is present in the plug-in's folder.
        /// Downloads and extracts it when it is missing or when replacefile is true;
        /// a library in use is replaced at the next start (shadow copy).
        /// </summary>
        /// <param name="replacefile">Whether to download the library even when it is present</param>
        /// <returns>An error message (empty on success) and whether the application must restart</returns>
        public static async Task<(string error, bool requiresRestart)> CheckDllLibrrayFileAsync(bool replacefile = false)
        {
            var errorMessage = "";
            var requiresRestart = false;
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var dllFilePath = GetDllFilePath();
            if (!replacefile && fileProvider.FileExists(dllFilePath))
                return (errorMessage, requiresRestart);

            var libraryFolder = fileProvider.GetDirectoryName(dllFilePath);
            var tempFolder = fileProvider.Combine(fileProvider.MapPath(PluginDefaults.Folder), "temp");
            var zipFileName = GetZipFileName();
            var zipFilePath = fileProvider.Combine(tempFolder, zipFileName);
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"Temp Directory: {tempFolder}, ZipFile = {zipFileName}, Library = {dllFilePath}");

            try
            {
                if (!fileProvider.DirectoryExists(tempFolder))
                    fileProvider.CreateDirectory(tempFolder);
                if (!fileProvider.DirectoryExists(libraryFolder))
                    fileProvider.CreateDirectory(libraryFolder);

                sb.AppendLine($"Download WkHtml library from '{DownloadBaseUrl + zipFileName}'");

                var httpClientFactory = EngineContext.Current.Resolve<IHttpClientFactory>();
                var client = httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                using (var timeout = new CancellationTokenSource(DownloadTimeout))
                {
                    var fileBytes = await client.GetByteArrayAsync(DownloadBaseUrl + zipFileName, timeout.Token);
                    await fileProvider.WriteAllBytesAsync(zipFilePath, fileBytes);
                }

                sb.AppendLine($"Extracting library to '{libraryFolder}'");

                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    foreach (var entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                    {
                        sb.AppendLine($" ---> Processing: '{entry.FullName}'");

                        if (!ValidateZipEntryPath(libraryFolder, entry.FullName))
                            throw new InvalidDataException($"❌ Invalid Path: {entry.FullName} inside zip archive.");

                        var targetPath = Path.GetFullPath(Path.Combine(libraryFolder, entry.FullName.Replace('\\', '/')));
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

                        //extract next to the target, then replace it (a loaded library keeps its old file)
                        var downloadedPath = targetPath + ".download";
                        entry.ExtractToFile(downloadedPath, true);
                        try
                        {
                            File.Move(downloadedPath, targetPath, true);
                        }
                        catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                            && string.Equals(targetPath, Path.GetFullPath(dllFilePath), StringComparison.OrdinalIgnoreCase))
                        {
                            //the library in place is in use: NopStartup moves the shadow copy in at the next start
                            sb.AppendLine($"Library in use ({ex.Message}); writing the shadow copy '{GetShadowCopyDllPath()}'");
                            if (!fileProvider.DirectoryExists(GetShadowCopyFolder()))
                                fileProvider.CreateDirectory(GetShadowCopyFolder());
                            File.Move(downloadedPath, GetShadowCopyDllPath(), true);
                            EnsureExecutablePermissions(GetShadowCopyDllPath());
                            requiresRestart = true;
                        }
                    }
                }

                if (!requiresRestart)
                {
                    if (!fileProvider.FileExists(dllFilePath))
                        throw new FileNotFoundException($"The archive holds no {GetLibraryFileName()}.", dllFilePath);

                    EnsureExecutablePermissions(dllFilePath);
                }

                sb.AppendLine("Remove zip file.");
                if (fileProvider.FileExists(zipFilePath))
                    fileProvider.DeleteFile(zipFilePath);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"exception: {ex.Message}");
                errorMessage = ex.Message;
            }

            var settings = EngineContext.Current.Resolve<PDFInvoiceSettings>();
            if (settings.showDebugInfo)
            {
                var logger = new ZENDATRALogger(settings.showDebugInfo);
                await logger.LogMessageAsync(sb.ToString());
            }

            return (errorMessage, requiresRestart);
        }
    }
}
