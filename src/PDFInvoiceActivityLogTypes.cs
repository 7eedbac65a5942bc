namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Represents the system keywords of the plug-in's activity log types
/// </summary>
public static class PDFInvoiceActivityLogTypes
{
    #region Constants

    /// <summary>
    /// Gets the keyword of downloading an invoice
    /// </summary>
    public const string DownloadInvoice = "DownloadInvoice";

    /// <summary>
    /// Gets the keyword of downloading an invoice by identifier
    /// </summary>
    public const string DownloadInvoiceId = "DownloadInvoiceId";

    /// <summary>
    /// Gets the keyword of sending an invoice to the customer
    /// </summary>
    public const string SendInvoiceToCustomer = "SendInvoiceToCustomer";

    /// <summary>
    /// Gets the keyword of editing a PDF template
    /// </summary>
    public const string EditPDFTemplate = "EditPDFTemplate";

    #endregion
}
