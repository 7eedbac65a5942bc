/*
 * Maps PDFTemplate and CustomFont to fixed table names through nop's INameCompatibility and
 * renames no columns.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Nop.Data.Mapping;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.PDFInvoice.Data;

public class BaseNameCompatibility : INameCompatibility
{
    #region Properties

    /// <summary>
    /// Expression body, so every read builds a new dictionary.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(PDFTemplate), "ZENDATRA_INVOICE_PDF" },
        { typeof(CustomFont), "ZENDATRA_CUSTOM_FONT" }
    };

    public Dictionary<(Type, string), string> ColumnName => new();

    #endregion
}
