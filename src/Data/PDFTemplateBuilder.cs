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
        table.WithColumn(nameof(PDFTemplate.Name)).AsString(100).NotNullable()
             .WithColumn(nameof(PDFTemplate.TemplatePath)).AsString(50).Nullable()
             .WithColumn(nameof(PDFTemplate.Theme)).AsString(100).Nullable()
             .WithColumn(nameof(PDFTemplate.ExceptionalStatuses)).AsString(1000).Nullable()
             .WithColumn(nameof(PDFTemplate.DisplayOrder)).AsInt32().NotNullable().WithDefaultValue(0);
    }

    #endregion
}
