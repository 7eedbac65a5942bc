using Nop.Core.Caching;
using Nop.Web.Framework.Events;

namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer (used for caching of presentation layer models)
/// </summary>
public partial class ModelCacheEventConsumer {

    #region Constants

    /// <summary>
    /// Key for PDFInvoice pattern caching
    /// </summary>
    public const string PDFINVOICE_PATTERN_KEY = "MelveVo.PDFInvoice.";

    /// <summary>
    /// Key for PDFInvoice caching by id
    /// </summary>
    public const string PDFINVOICE_BY_ID_KEY = PDFINVOICE_PATTERN_KEY + "id-{0}";

    #endregion
}
