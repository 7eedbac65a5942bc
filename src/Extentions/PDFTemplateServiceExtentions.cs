/*
 * Reads an HTML file from the plugin's InvoiceTemplates folder, named by the given string, and
 * wraps its text in a new published invoice PDFTemplate for the current working language and
 * store. A missing or blank file yields null instead of a template. Progress notes collect in one
 * StringBuilder and are logged as a single message at each exit, only when showDebugInfo is set.
 */
using MelveVo.Plugin.Misc.PDFInvoice.Domain;
using MelveVo.Plugin.Misc.PDFInvoice.Services;

using Nop.Core;
using Nop.Core.Infrastructure;

using System;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PDFInvoice.Extentions
{
    public static class PDFTemplateServiceExtentions
    {
        public static async Task<PDFTemplate> CreateTemplateFromPreconfiguredAsync(this IPDFTemplateService pdfTemplateService, string preconfigured)
        {
            // Services are resolved from the engine's container at call time rather than passed
            // in.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var workContext = EngineContext.Current.Resolve<IWorkContext>();
            var storeContext = EngineContext.Current.Resolve<IStoreContext>();
            var settings = EngineContext.Current.Resolve<PDFInvoiceSettings>();

            var debugInfo = new StringBuilder();
            var logger = new ZENDATRALogger(settings.showDebugInfo);

            debugInfo.AppendLine($"Creating template from preconfigured files at path {preconfigured}");

            // For "Default" this is the mapped PluginDefaults.Folder path plus
            // InvoiceTemplates\Default.html; the name is used as given.
            string path = fileProvider.Combine(fileProvider.MapPath(PluginDefaults.Folder + "InvoiceTemplates\\"), preconfigured + ".html");
            debugInfo.AppendLine($"File path: {path}");

            // Each early return logs on its own, since the logging step near the end is never
            // reached.
            if (!fileProvider.FileExists(path)) { debugInfo.AppendLine($"File does not exist"); if (settings.showDebugInfo) await logger.LogMessageAsync(debugInfo.ToString()); return null; }

            var html = await fileProvider.ReadAllTextAsync(path, Encoding.UTF8);

            if (string.IsNullOrWhiteSpace(html))
            { debugInfo.AppendLine($"File is empty"); if (settings.showDebugInfo) await logger.LogMessageAsync(debugInfo.ToString()); return null; }

            // Language and store come from the current context, so one file can yield templates
            // with different ids depending on the caller.
            var template = new PDFTemplate()
            {
                Name = preconfigured,
                TemplateTypeId = (int)TemplateType.Invoice,
                LanguageId = (await workContext.GetWorkingLanguageAsync()).Id,
                StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
                Published = true,
                SubjectToAcl = false,
                AdminComment = "Created using preconfigured template",
                HtmlTemplate = html
            };

            debugInfo.AppendLine($"Created template");

            if (settings.showDebugInfo) await logger.LogMessageAsync(debugInfo.ToString());

            return template;
        }
    }
}
