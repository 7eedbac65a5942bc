/*
 * Locates, checks and installs a TinyMCE script for the PDF invoice plugin.
 * CheckTinyMCELibraryAsync first asks ValidateTinyMCELibExists whether the script at the path from
 * GetTinyMCELibPath passes a size check and a trailing-text check. If it passes and no replacement
 * is requested, the method returns at once. Otherwise it downloads a zip archive through the
 * host's HTTP client factory, writes it into a temp folder under the plugin directory, extracts
 * each file entry there and deletes the zip. Errors during download and extraction come back as a
 * returned message, with an empty string meaning success, and a step-by-step trace is logged when
 * debug info is on.
 */
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PDFInvoice.Extentions
{
    public static class TinyMCELibraryExtentions
    {
        #region general methods

        /// <summary>
        /// Builds the absolute path of the minified script under js/tinymce in the plugin's mapped
        /// folder; the check below validates this exact path.
        /// </summary>
        public static string GetTinyMCELibPath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.Combine(
                fileProvider.MapPath(PluginDefaults.Folder),
                "js",
                "tinymce",
                "tinymce.min.js"
            );
        }

        #endregion

        /// <summary>
        /// Smallest byte length a script may have and still count as complete; it also guarantees
        /// that the 16-byte tail read below can seek back from the end.
        /// </summary>
        private const long MinScriptSizeBytes = 400_000;
        /// <summary>
        /// Text that the trimmed end of the script must finish with.
        /// </summary>
        private const string MinifiedScriptEnding = "}();";

        /// <summary>
        /// Ensures that the TinyMCE library is present in the target directory.
        /// Downloads and extracts it only if not found or if replacefile is true.
        /// Returns an empty string on success or an error message on failure.
        /// </summary>
        public static async Task<string> CheckTinyMCELibraryAsync(bool replacefile = false)
        {
            var errorMessage = "";
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var httpClientFactory = EngineContext.Current.Resolve<IHttpClientFactory>();

            var tinyMcePath = GetTinyMCELibPath();

            // Check if already present and replacefile is false
            string validationMessage = null;
            // validationMessage is filled only when validation runs, so with replacefile true it
            // stays null and no validation line is logged.
            if (!replacefile && ValidateTinyMCELibExists(fileProvider, tinyMcePath, out validationMessage))
            {
                return errorMessage;
            }

            var folder = fileProvider.Combine(fileProvider.MapPath(PluginDefaults.Folder), "temp");
            var fileName = "tinymce_8.2.0.zip";
            var zipFilePath = fileProvider.Combine(folder, fileName);
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"Temp Directory: {folder}, ZipFile = {fileName}");
            if (!string.IsNullOrEmpty(validationMessage))
            {
                sb.AppendLine($"Validation message: {validationMessage}");
            }

            try
            {
                if (!fileProvider.DirectoryExists(folder))
                {
                    fileProvider.CreateDirectory(folder);
                }

                sb.AppendLine($"Download TinyMCELibrary from '{zipFilePath}'");

                // Asynchronously download file as byte array
                var client = httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                // The whole archive is buffered in memory before it is written; FileMode.Create
                // overwrites any zip left over from an earlier run.
                var fileBytes = await client.GetByteArrayAsync("https://download.tiny.cloud/tinymce/community/" + fileName);
                // Write bytes asynchronously to the file
                await using (var fs = new FileStream(zipFilePath, FileMode.Create))
                {
                    await fs.WriteAsync(fileBytes);
                }

                sb.AppendLine($"Extracting library to '{zipFilePath}'");

                // Extract zip to target folder
                using var archive = ZipFile.OpenRead(zipFilePath);
                foreach (var entry in archive.Entries)
                {
                    sb.AppendLine($" ---> Processing: '{entry.FullName}'");
                    // Entries ending in a slash are directory records; the folders they stand for
                    // are created from the paths of file entries instead.
                    if (entry.FullName.EndsWith("/")) // skip folders
                    {
                        continue;
                    }

                    //validate path directory
                    if (!WkHtmlLibraryExtentions.ValidateZipEntryPath(folder, entry.FullName))
                        throw new InvalidDataException($"❌ Invalid Path: {entry.FullName} inside zip archive.");


                    // Reaching here means the path check above passed; a failing entry throws into
                    // the catch below, ending extraction and leaving the files extracted so far on
                    // disk.
                    var entryFileName = entry.FullName;
                    var entryFolder = folder;
                    if (entryFileName.Contains('/'))
                    {
                        // Each path segment but the last is a folder created beneath the temp
                        // folder; for example 'a/b/c.js' creates temp/a and temp/a/b and leaves
                        // 'c.js' as the file name.
                        var splitedFileName = entryFileName.Split('/');
                        foreach (var subpath in splitedFileName.Take(splitedFileName.Length - 1))
                        {
                            entryFolder = fileProvider.Combine(entryFolder, subpath);
                            if (!fileProvider.DirectoryExists(entryFolder))
                            {
                                fileProvider.CreateDirectory(entryFolder);
                            }
                        }
                        entryFileName = splitedFileName.Last();
                    }


                    sb.AppendLine($"FileName: {entryFileName}");

                    // Extract to a temp file
                    var targetPath = fileProvider.Combine(entryFolder, entryFileName);
                    // The entry is first written to a sibling file with an extra suffix, then
                    // moved onto the target with overwrite enabled, so an existing target is
                    // replaced by a single move.
                    var downloadedPath = targetPath + ".6090591"; 


                    entry.ExtractToFile(downloadedPath, true);
                    // Overwrite destination file
                    File.Move(downloadedPath, targetPath, true);
                }

                sb.AppendLine("Remove zip file.");
                if (fileProvider.FileExists(zipFilePath))
                {
                    fileProvider.DeleteFile(zipFilePath);
                    sb.AppendLine($"Zip file tome file removed successfully.");
                }


            }
            catch (Exception ex)
            {
                sb.AppendLine($"exception: {ex.Message}");
                // Only the exception message is returned; the trace in sb keeps the steps that led
                // up to it.
                errorMessage = ex.Message;
            }

            var settings = EngineContext.Current.Resolve<PDFInvoiceSettings>();
            // The trace is written only when debug info is on, whether the run succeeded or
            // failed.
            if (settings.showDebugInfo)
            {
                var logger = new ZENDATRALogger(settings.showDebugInfo);
                await logger.LogMessageAsync(sb.ToString());
            }

            return errorMessage;
        }


        /// <summary>
        /// Validates the TinyMCE script file.
        /// </summary>
        private static bool ValidateTinyMCELibExists(INopFileProvider fileProvider, string filePath, out string? message)
        {
            // Returns true only when the file exists, is at least MinScriptSizeBytes long and its
            // trimmed last 16 bytes end with MinifiedScriptEnding; every false result sets
            // message.
            message = null;

            // check if file exists
            if (!fileProvider.FileExists(filePath))
            {
                message = "❌ File does not exist or is not a file.";
                return false;
            }

            try
            {
                // Check file size first
                var fileSize = fileProvider.FileLength(filePath);
                if (fileSize < MinScriptSizeBytes)
                {
                    message = $"❌ File is too small ({fileSize} bytes, expected > {MinScriptSizeBytes} bytes).";
                    return false;
                }

                // Read the last bytes to check the ending
                const int tailSize = 16; // 16 bytes are MinifiedScript Ending plus some " ".
                byte[] buffer = new byte[tailSize];
                int totalRead = 0;

                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Seeking 16 bytes back is valid because the size check above guarantees a far
                    // longer file; the loop handles reads that return fewer bytes than requested.
                    fs.Seek(-buffer.Length, SeekOrigin.End);
                    int r;
                    while (totalRead < buffer.Length && (r = fs.Read(buffer, totalRead, buffer.Length - totalRead)) > 0)
                        totalRead += r;
                }

                // Trailing whitespace is trimmed, so a file ending in '}();' followed by a newline
                // still passes.
                var tail = Encoding.ASCII.GetString(buffer, 0, totalRead).TrimEnd();

                if (!tail.EndsWith(MinifiedScriptEnding, StringComparison.Ordinal))
                {
                    message = $"❌ File does not end correctly (expected ending with '{MinifiedScriptEnding}', but got '{tail}').";
                    return false;
                }

                // Success
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O error while sizing or reading counts as invalid, so the caller downloads
                // the library again.
                message = "Validation error: " + ex.Message;
                return false;
            }
        }
    }
}
