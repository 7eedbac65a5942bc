/*
 * Declares the database columns of the PDFTemplate table, each with its string length and whether
 * it may be null.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.PDFInvoice.Data;

public class PDFTemplateBuilder : NopEntityBuilder<PDFTemplate>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Only Name is required; HtmlTemplate is sized with int.MaxValue so it can hold long
        // templates, while the other columns are capped at 100 or 1000 characters.
        table.WithColumn(nameof(PDFTemplate.Name)).AsString(100).NotNullable()
             .WithColumn(nameof(PDFTemplate.HtmlTemplate)).AsString(int.MaxValue).Nullable()
             .WithColumn(nameof(PDFTemplate.DateFormat)).AsString(100).Nullable()
             .WithColumn(nameof(PDFTemplate.PhoneNumberFormat)).AsString(100).Nullable()
             .WithColumn(nameof(PDFTemplate.AdminComment)).AsString(1000).Nullable();
    }

    #endregion
}
