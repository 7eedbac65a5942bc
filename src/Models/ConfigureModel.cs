/*
 * Carries the plugin's admin settings form: an enable switch, serial number, logo picture, store
 * URL and debug flag, plus license status and trial end. ActiveStoreScopeConfiguration selects the
 * store scope, and the _OverrideForStore flags mark which values are set for that store.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Misc.PDFInvoice.Models;

public record ConfigureModel : BaseNopModel, ISettingsModel
{
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Only Enabled and LogoPictureId have such flags in this model.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.SerialNumber")]
    public string SerialNumber { get; set; } = null!;

    /// <summary>
    /// The Picture UI hint renders a picture editor that stores the chosen picture's id; it starts
    /// at 0.
    /// </summary>
    [UIHint("Picture")]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.LogoPicture")]
    public int LogoPictureId { get; set; } = 0;
    public bool LogoPictureId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.StoreUrl")]
    public string StoreUrl { get; set; } = null!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PDFInvoice.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; } = null!;

    /// <summary>Gets or sets the width of the header table's data cells (named in the Linux rendering note)</summary>
    public string HeaderTableData_TdWidth { get; set; }
}
