using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.PDFInvoice.Helpers;

/// <summary>
/// Represents the permissions the plug-in checks
/// </summary>
public static class PluginPermissionProvider
{
    #region Constants

    /// <summary>
    /// Gets the system name of the permission to manage the plug-in's configuration
    /// </summary>
    public const string ManageConfiguration = StandardPermission.Configuration.MANAGE_SETTINGS;

    #endregion
}
