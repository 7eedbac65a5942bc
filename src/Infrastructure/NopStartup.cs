/*
 * Registers the plugin's services with dependency injection and, when the application pipeline is
 * configured, installs and checks the wkhtmltopdf native library. Configure first moves the
 * library from a shadow-copy folder to the path the converter loads from, then tries to load it
 * from that path. Each step appends to its own StringBuilder, which WriteDebug sends to the plugin
 * logger only when the showDebugInfo setting is on. The copy must run before the load check, or
 * the library may not yet be at the load path.
 */
using System.Text;

using AngleSharp.Css.Values;

using DinkToPdf;
using DinkToPdf.Contracts;

using FluentValidation;

using MelveVo.Plugin.Misc.PDFInvoice.Extentions;
using MelveVo.Plugin.Misc.PDFInvoice.Factories;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using MelveVo.Plugin.Misc.PDFInvoice.Services;
using MelveVo.Plugin.Misc.PDFInvoice.Validators;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Microsoft.Extensions.Caching.Distributed;

namespace MelveVo.Plugin.Misc.PDFInvoice.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public partial class NopStartup : INopStartup {

    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration) {
        // Static AngleSharp switch set once here, so it is in effect for all later use of the
        // Color type in the process.
        Color.UseHex = true;

        //test data creation service
        services.AddScoped<TestDataPlugin>();

        // Logger helper
        services.AddScoped(sp => new ZENDATRALogger(true));

        // Validators
        services.AddTransient<IValidator<PDFTemplateModel>, PDFTemplateValidator>();

        // Services
        services.AddScoped<IPDFTemplateService, PDFTemplateService>();

        // Factories
        services.AddScoped<IPDFTemplateFactory, PDFTemplateFactory>();

        // PDF Service with font support
        services.AddScoped<IPdfService, PdfInfoiceService>();
        // Registers the concrete type so it can be resolved directly; this gives a separate
        // instance from the IPdfService registration within the same scope.
        services.AddScoped<PdfInfoiceService, PdfInfoiceService>();
        services.AddScoped<ICustomFontService, CustomFontService>();

        // WkHtml to PDF
        services.AddSingleton<IConverter>(new SynchronizedConverter(new PdfTools()));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application) {
        // Order matters: the library is moved into place before CreateDebugInfo looks for it.
        EnsureNativeDependenciesAreInstalled();
        CreateDebugInfo();
    }

    /// <summary>
    /// Moves the library only when both the shadow-copy folder and the file in it exist. On a later
    /// start with the file already moved, it just logs that nothing was found.
    /// </summary>
    private void EnsureNativeDependenciesAreInstalled() {
        var log = new StringBuilder();

        log.AppendLine($"EnsureNativeDependenciesAreInstalled");
        try {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var shadowCopyFolder = WkHtmlLibraryExtentions.GetShadowCopyFolder();
            var shadowCopyDllPath = WkHtmlLibraryExtentions.GetShadowCopyDllPath();
            var dllFilePath = WkHtmlLibraryExtentions.GetDllFilePath();

            if (fileProvider.DirectoryExists(shadowCopyFolder) && fileProvider.FileExists(shadowCopyDllPath)) {
                log.AppendLine($"-shadowCopyDllPath: {shadowCopyDllPath}");
                log.AppendLine($"-dllFilePath: {dllFilePath}");

                // The target folder may not exist yet, and the copy would fail without it.
                var directory = fileProvider.GetDirectoryName(dllFilePath);
                if (!fileProvider.DirectoryExists(directory)) {
                    fileProvider.CreateDirectory(directory);
                }

                //copy wkhtml files
                fileProvider.FileCopy(shadowCopyDllPath, dllFilePath, true);
                log.AppendLine($"-Files copied");
                // Permissions are set after the copy because they apply to the copied file, not
                // the shadow copy.
                WkHtmlLibraryExtentions.EnsureExecutablePermissions(dllFilePath);
                log.AppendLine($"-EnsureExecutablePermissions");

                //delete original files
                fileProvider.DeleteFile(shadowCopyDllPath);
                log.AppendLine($"-shadowCopyFolder");

                //delete directory if it is empty
                var filesInDir = fileProvider.GetFiles(shadowCopyFolder, "", true);
                // The folder is removed only when no files remain in it, searching subfolders too,
                // so other files placed there are kept.
                if (filesInDir.Length == 0) {
                    fileProvider.DeleteDirectory(shadowCopyFolder);
                    log.AppendLine($"-shadowCopyFolder Empty!");
                }
            } else {
                log.AppendLine($"Directory or file does not exist.");
            }
        }
        catch (Exception ex) {
            // Errors are only logged, never rethrown, so a failed install does not stop
            // application startup.
            log.AppendLine($"**ERROR**: {ex.Message}");
            log.AppendLine($"**ERROR**: {ex.StackTrace}");
        }

        // The log is written on both success and failure paths.
        WriteDebug(log);
    }
    private void CreateDebugInfo() {
        var log = new StringBuilder();
        log.AppendLine($"CreateDebugInfo");
        try {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var dllFilePath = WkHtmlLibraryExtentions.GetDllFilePath();
            log.AppendLine($"{dllFilePath}");
            if (fileProvider.FileExists(dllFilePath)) {
                log.AppendLine($"- PDF's Buffer size is 1MB");
                // The converter is created and initialized only to check that the library loads
                // from this path. The instance is not kept or registered.
                Converter c = new Converter();
                c.Initialize(dllFilePath);
                log.AppendLine($"- web.loadErrorHandling = ignore");
            } else {
                log.AppendLine($"- DLL file does not exists!");
            }
        }
        catch (Exception ex) {
            // Only the message is logged here, without the stack trace.
            log.AppendLine($"**ERROR**: {ex.Message}");
        }
        WriteDebug(log);
    }

    /// <summary>
    /// Resolves the plugin settings on each call, so the current showDebugInfo value decides
    /// whether anything is written.
    /// </summary>
    private static void WriteDebug(StringBuilder log) {
        try {
            var pdfInvoiceSettings = EngineContext.Current.Resolve<PDFInvoiceSettings>();

            if (pdfInvoiceSettings.showDebugInfo) {
                var logger = new ZENDATRALogger(pdfInvoiceSettings.showDebugInfo);
                // Blocks on the async logger because the startup methods here are synchronous.
                logger.LogMessageAsync(log.ToString()).Wait();
            }
        }
        catch {
            //ignoring errors
        }
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 20021;
}
