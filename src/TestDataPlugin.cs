using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.PDFInvoice;

/// <summary>
/// Represents the plug-in's licence check: the serial number is checked by the licence server
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private const string LICENSE_SERVER_URL_KEY = "PDFInvoice:LicenseServerUrl";
    private const string LICENSE_MESSAGE_KEY_PREFIX = "Plugins.MelveVo.PDFInvoice.License.";
    private const string TRIAL_END_FORMAT = "yyyy-MM-dd";
    private static readonly TimeSpan _requestTimeout = TimeSpan.FromSeconds(10);

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private PDFInvoiceSettings _pdfInvoiceSettings;

    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    private LicenseStatus? _status;
    private string _trialPeriodEnd = string.Empty;

    #endregion

    #region Ctor

    /// <summary>
    /// Creates the licence check
    /// </summary>
    public TestDataPlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreContext storeContext,
        PDFInvoiceSettings pdfInvoiceSettings)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeContext = storeContext;
        _pdfInvoiceSettings = pdfInvoiceSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Asks the licence server and sets the status and the trial end from its answer
    /// </summary>
    /// <param name="action">Server action: check, refresh or trial</param>
    /// <param name="isStatusCheck">Whether a failure sets the status (a refusal: BadSerialNumber, an error: ContactToSupport); otherwise the status stays</param>
    /// <returns>A task that represents the asynchronous operation; the task result is true when the server accepted the request</returns>
    private async Task<bool> AskLicenseServerAsync(string action, bool isStatusCheck)
    {
        var serverUrl = _configuration[LICENSE_SERVER_URL_KEY];
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            AddError($"The licence server URL ('{LICENSE_SERVER_URL_KEY}') is not configured.");
            if (isStatusCheck)
                _status = LicenseStatus.ContactToSupport;
            return false;
        }

        var url = serverUrl.TrimEnd('/') + "/" + action;
        _debug.AppendLine($"Licence server request: POST {url}");

        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var timeout = new CancellationTokenSource(_requestTimeout);
            using var response = await client.PostAsJsonAsync(url, new
            {
                serialNumber = _pdfInvoiceSettings.SerialNumber ?? string.Empty,
                storeUrl = await GetStoreUrlAsync()
            }, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            _debug.AppendLine($"Licence server answer: {(int)response.StatusCode} {body}");

            if (!response.IsSuccessStatusCode)
            {
                AddError($"The licence server refused the request ({(int)response.StatusCode}): {ReadMessage(body)}");
                if (isStatusCheck)
                    _status = LicenseStatus.BadSerialNumber;
                return false;
            }

            using var json = JsonDocument.Parse(body);
            var statusName = json.RootElement.GetProperty("status").GetString();
            if (!Enum.GetNames<LicenseStatus>().Contains(statusName))
                throw new JsonException($"Unknown licence status '{statusName}'.");

            _status = Enum.Parse<LicenseStatus>(statusName);
            _trialPeriodEnd = json.RootElement.TryGetProperty("trialEnd", out var trialEnd)
                && DateTime.TryParseExact(trialEnd.GetString(), TRIAL_END_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    ? trialEnd.GetString()
                    : string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            AddError($"The licence server could not be asked: {ex.Message}");
            if (isStatusCheck)
                _status = LicenseStatus.ContactToSupport;
            return false;
        }
    }

    /// <summary>
    /// Reads the message of a refusal
    /// </summary>
    private static string ReadMessage(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("message", out var message))
                return message.GetString();
        }
        catch (JsonException)
        {
            //not JSON: show the body
        }

        return body;
    }

    /// <summary>
    /// Records an error in the errors and the debug text
    /// </summary>
    private void AddError(string error)
    {
        _errors.Add(error);
        _debug.AppendLine(error);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status; the licence server is asked once per instance
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result contains the licence status</returns>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_status.HasValue)
            return _status.Value;

        if (string.IsNullOrWhiteSpace(_pdfInvoiceSettings.SerialNumber))
        {
            _status = LicenseStatus.Unregistered;
            return _status.Value;
        }

        await AskLicenseServerAsync("check", true);
        return _status ?? LicenseStatus.ContactToSupport;
    }

    /// <summary>
    /// Gets the localized text about the licence status
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result contains the text, empty when registered</returns>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status == LicenseStatus.Registered)
            return string.Empty;

        return await _localizationService.GetResourceAsync(LICENSE_MESSAGE_KEY_PREFIX + status);
    }

    /// <summary>
    /// Gets the current store's URL
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result contains the store URL</returns>
    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        return store?.Url ?? string.Empty;
    }

    /// <summary>
    /// Gets the end of the trial period the licence server answered (yyyy-MM-dd)
    /// </summary>
    /// <returns>Trial end, empty when unknown</returns>
    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEnd;
    }

    /// <summary>
    /// Reloads the serial number from the settings and asks the licence server again
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task RefreshRegisterAsync()
    {
        _pdfInvoiceSettings = await _settingService.LoadSettingAsync<PDFInvoiceSettings>();
        _status = null;
        _trialPeriodEnd = string.Empty;

        if (string.IsNullOrWhiteSpace(_pdfInvoiceSettings.SerialNumber))
        {
            _status = LicenseStatus.Unregistered;
            return;
        }

        await AskLicenseServerAsync("refresh", true);
    }

    /// <summary>
    /// Asks the licence server to renew the trial period
    /// </summary>
    /// <returns>A task that represents the asynchronous operation; the task result is true when the server renewed it</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        return await AskLicenseServerAsync("trial", false);
    }

    /// <summary>
    /// Gets the debug text of the licence server requests
    /// </summary>
    /// <returns>Debug text</returns>
    public string GetDebug()
    {
        return _debug.ToString();
    }

    /// <summary>
    /// Gets a value indicating whether an error was recorded
    /// </summary>
    /// <returns>True when there are errors</returns>
    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    /// <summary>
    /// Gets the recorded errors
    /// </summary>
    /// <returns>Errors</returns>
    public IList<string> GetErrors()
    {
        return _errors;
    }

    #endregion
}
