namespace MelveVo.Plugin.Misc.PDFInvoice.Services;

public static partial class MessageTokenProviderExtensions
{
    #region Constants

    /// <summary>
    /// Resource key of the purchase order number field's name (purchase order payment plug-in)
    /// </summary>
    private const string PURCHASE_ORDER_NUMBER_LOCALE_KEY = "Plugins.Payment.PurchaseOrder.PurchaseOrderNumber";

    /// <summary>
    /// Part of an English custom value name that marks the purchase order number
    /// </summary>
    private const string PURCHASE_ORDER_NUMBER_NAME_MARKER = "Purchase order";

    /// <summary>
    /// Part of a shortened custom value name that marks the purchase order number
    /// </summary>
    private const string PURCHASE_ORDER_NUMBER_NAME_LOCALE_MARKER = "PO number";

    /// <summary>
    /// System name of the purchase order payment method
    /// </summary>
    private const string PURCHASE_ORDER_PAYMENT_METHOD_SYSTEM_NAME = "Payments.PurchaseOrder";

    #endregion
}
