/*
 * Defines the plugin's schema steps: an installation migration that drops legacy tables when
 * present and creates the template and font tables, two update migrations that each add a nullable
 * SectionName column to the font table only when it is missing, and a static helper that runs
 * those two update migrations through the resolved migration runner, logging failures instead of
 * throwing them.
 */
using System;
using System.Threading.Tasks;
using FluentMigrator;
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.PDFInvoice.Data;

/// <summary>
/// Base migration for the PDFInvoice plugin. Removes stale tables and creates the template and font tables.
/// </summary>
[NopMigration("2025/10/18 11:34:18:4491532", "MelveVo.PDFInvoice base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Methods

    /// <summary>
    /// Collects the up migration expressions
    /// </summary>
    public override void Up()
    {
        // Legacy tables are removed before the new tables are created, and only if they carry the
        // expected blob column.
        DropTables();

        Create.TableFor<PDFTemplate>();
        Create.TableFor<CustomFont>();
    }

    /// <summary>
    /// Collects the down migration expressions
    /// </summary>
    public override void Down()
    {
        DropTables();

        Delete.Table("ZENDATRA_INVOICE_PDF");
        Delete.Table("ZENDATRA_CUSTOM_FONT");
    }

    private void DropTables()
    {
        // The column check also acts as an existence check: a missing table or column skips the
        // delete, so running this again does not fail.
        if (Schema.Table("melvevo_pdfinvoice_di").Column("TemplateFileBlob").Exists())
        {
            Delete.Table("melvevo_pdfinvoice_di");
        }

        if (Schema.Table("melvevo_pdfinvoice_di_font").Column("FontFileBlob").Exists())
        {
            Delete.Table("melvevo_pdfinvoice_di_font");
        }
    }

    #endregion
}

[NopMigration("2026/05/18 12:00:00:1098061", "MelveVo.PDFInvoice 107 schema",
    MigrationProcessType.Update)]
public class SchemaMigration107 : Migration
{
    public override void Up()
    {
        if (!Schema.Table("ZENDATRA_CUSTOM_FONT").Column("SectionName").Exists())
        {
            Alter.Table("ZENDATRA_CUSTOM_FONT")
                .AddColumn("SectionName").AsString(50).Nullable();
        }
    }

    public override void Down()
    {
    }
}

[NopMigration("2026/12/13 15:42:17:6283945", "MelveVo.PDFInvoice 113 schema",
    MigrationProcessType.Update)]
public class SchemaMigration113 : Migration
{
    public override void Up()
    {
        // The column is added only if it does not exist yet; if 107 already added it, the existing
        // 50-character column is kept.
        if (!Schema.Table("ZENDATRA_CUSTOM_FONT").Column("SectionName").Exists())
        {
            Alter.Table("ZENDATRA_CUSTOM_FONT")
                .AddColumn("SectionName").AsString(100).Nullable();
        }
    }

    public override void Down()
    {
    }
}

/// <summary>
/// Applies the additive migrations through the migration runner, logging any failure per migration.
/// </summary>
public static class SchemaRepair
{
    /// <summary>
    /// The logger is resolved outside the try, so a failure there reaches the caller; the inner try
    /// lets one failed migration be logged without stopping the next.
    /// </summary>
    public static async Task EnsureSchemaAsync()
    {
        var logger = Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Services.Logging.ILogger>();

        try
        {
            var migrationRunner = Nop.Core.Infrastructure.EngineContext.Current.Resolve<FluentMigrator.Runner.IMigrationRunner>();

            // The array order means 107 is attempted before 113.
            var migrations = new FluentMigrator.IMigration[] { new SchemaMigration107(), new SchemaMigration113() };

            foreach (var migration in migrations)
            {
                try
                {
                    migrationRunner.Up(migration);
                }
                catch (Exception ex)
                {
                    await logger.ErrorAsync($"PDFInvoice repair could not apply migration {migration.GetType().Name}.", ex);
                }
            }
        }
        catch (Exception ex)
        {
            await logger.ErrorAsync("PDFInvoice schema repair failed.", ex);
        }
    }
}
