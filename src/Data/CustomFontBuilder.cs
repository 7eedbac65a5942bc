/*
 * Defines the columns created for the custom font table, including their string lengths,
 * nullability and defaults, for nop's FluentMigrator-based table builder.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.PDFInvoice.Data;

/// <summary>
/// Custom font entity builder
/// </summary>
public class CustomFontBuilder : NopEntityBuilder<CustomFont>
{
    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // FontName, Base64Content and UploadedOnUtc are NOT NULL with no default, so every insert
        // must supply them. FileSize defaults to 0, IsActive to true and LimitedToStores to false.
        // AsString(int.MaxValue) asks for a maximum-length string column so a whole Base64-encoded
        // font file fits.
        table.WithColumn(nameof(CustomFont.FontName)).AsString(200).NotNullable()
            .WithColumn(nameof(CustomFont.FontFamily)).AsString(300).Nullable()
            .WithColumn(nameof(CustomFont.FileName)).AsString(255).Nullable()
            .WithColumn(nameof(CustomFont.Base64Content)).AsString(int.MaxValue).NotNullable()
            .WithColumn(nameof(CustomFont.FontWeight)).AsString(10).Nullable()
            .WithColumn(nameof(CustomFont.FontStyle)).AsString(20).Nullable()
            .WithColumn(nameof(CustomFont.FileSize)).AsInt32().NotNullable().WithDefaultValue(0)
            .WithColumn(nameof(CustomFont.IsActive)).AsBoolean().NotNullable().WithDefaultValue(true)
            .WithColumn(nameof(CustomFont.UploadedOnUtc)).AsDateTime().NotNullable()
            .WithColumn(nameof(CustomFont.LimitedToStores)).AsBoolean().NotNullable().WithDefaultValue(false);
    }
}
