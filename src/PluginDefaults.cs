namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Represents the plug-in's names and folders
/// </summary>
public static class PluginDefaults
{
    #region Constants

    /// <summary>
    /// Gets the plug-in's system name
    /// </summary>
    public const string SystemName = "MelveVo.PDFInvoice";

    /// <summary>
    /// Gets the plug-in's folder (virtual path)
    /// </summary>
    public const string Folder = "~/Plugins/" + SystemName + "/";

    /// <summary>
    /// Gets the folder of the plug-in's views (virtual path)
    /// </summary>
    public const string Views = Folder + "Views/";

    #endregion
}
