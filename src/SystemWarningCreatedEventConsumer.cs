/*
 * Adds a plugin licence message to nopCommerce's admin system warnings whenever
 * SystemWarningCreatedEvent is raised. The message comes from the injected TestDataPlugin, and the
 * warning text is prefixed with the plugin system name and a separator.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using MelveVo.Plugin.Misc.PDFInvoice;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.PDFInvoice
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _testDataPlugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _testDataPlugin = testDataPlugin;
        }

        /// <summary>
        /// Handle system warning event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            string msg = await _testDataPlugin.GetMessageAboutLicenceAsync();
            // When the message is null or empty, no warning is added.
            if (string.IsNullOrEmpty(msg))
                return;

            // DontEncode is true, so the admin page renders the text without HTML encoding and the
            // message may carry markup.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginDefaults.SystemName + Constants.SystemWarningSeparator + msg,
                DontEncode = true
            });
        }
    }
}
