using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Writes the plug-in's debug log: one text file in the plug-in's folder
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private const string LOG_FILE_NAME = "PDFInvoiceLog.txt";

    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private readonly bool _enabled;
    private readonly INopFileProvider _fileProvider;

    #endregion

    #region Ctor

    /// <summary>
    /// Creates the logger
    /// </summary>
    /// <param name="enabled">Whether messages are written</param>
    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
        _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the physical path of the log file
    /// </summary>
    /// <returns>Log file path</returns>
    public string GetLogFilePath()
    {
        return _fileProvider.MapPath(PluginDefaults.Folder + LOG_FILE_NAME);
    }

    /// <summary>
    /// Appends a time-stamped entry to the log file when the logger is enabled
    /// </summary>
    /// <param name="message">Message</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task LogMessageAsync(string message)
    {
        if (!_enabled)
            return;

        var path = GetLogFilePath();
        var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";

        await _fileLock.WaitAsync();
        try
        {
            var directory = _fileProvider.GetDirectoryName(path);
            if (!_fileProvider.DirectoryExists(directory))
                _fileProvider.CreateDirectory(directory);

            await File.AppendAllTextAsync(path, entry);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Deletes the log file
    /// </summary>
    public void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            var path = GetLogFilePath();
            if (_fileProvider.FileExists(path))
                _fileProvider.DeleteFile(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Reads the log file
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result contains the file's bytes, or null when there is no log</returns>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        if (!_fileProvider.FileExists(path))
            return null;

        await _fileLock.WaitAsync();
        try
        {
            return await _fileProvider.ReadAllBytesAsync(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    #endregion
}
