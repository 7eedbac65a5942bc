namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Represents the plug-in's constant values
/// </summary>
public static class Constants
{
    #region Constants

    /// <summary>
    /// Gets the path of the configuration page after the store location
    /// </summary>
    public const string PDFInvoiceConfigurationRouteName = "Admin/PDFInvoiceSettings/Configure";

    /// <summary>
    /// Gets the name of the starter template (InvoiceTemplates/SyraDex.html)
    /// </summary>
    public const string Preconfigtemplatename = "SyraDex";

    /// <summary>
    /// Gets the plug-in's system name
    /// </summary>
    public const string PDFInvoicePluginName = "MelveVo.PDFInvoice";

    /// <summary>
    /// Gets the resource key of the "name is required" validation message
    /// </summary>
    public const string NameRequiredResourceKey = "Admin.MelveVo.Plugin.Misc.PDFInvoice.PDFTemplate.Fields.Name.Required";

    /// <summary>
    /// Gets the separator between the system name and the licence message in the system warning
    /// </summary>
    public const string SystemWarningSeparator = ": ";

    #endregion
}
