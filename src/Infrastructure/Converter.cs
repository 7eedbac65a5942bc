namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure;

/// <summary>
/// Loads the wkhtmltox native library into the process
/// </summary>
public class Converter
{
    #region Fields

    private static readonly AssemblyLoadContext _loadContext = new();

    #endregion

    #region Methods

    /// <summary>
    /// Loads the native library from the file
    /// </summary>
    /// <param name="path">Path of the native library</param>
    public void Initialize(string path)
    {
        _loadContext.LoadUnmanagedDllFromPathPublic(path);
    }

    #endregion
}
