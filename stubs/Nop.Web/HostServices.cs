// Stand-in for the nopCommerce host's store context, work context and web helper: one store, the
// signed-in admin (sign-in is not rebuilt), the first published language and the first currency.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Web;

public class StoreContext : IStoreContext
{
    private readonly IRepository<Store> _storeRepository;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public StoreContext(IRepository<Store> storeRepository, IHttpContextAccessor httpContextAccessor)
    {
        _storeRepository = storeRepository;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<Store> GetCurrentStoreAsync() => (await _storeRepository.Table.OrderBy(s => s.Id).ToListAsync()).FirstOrDefault();

    /// <summary>0 (all stores) with one store; else the store chosen in the "storeScope" cookie.</summary>
    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        if (await _storeRepository.Table.CountAsync() < 2)
            return 0;
        return int.TryParse(_httpContextAccessor.HttpContext?.Request.Cookies["storeScope"], out var storeId) ? storeId : 0;
    }
}

public class WorkContext : IWorkContext
{
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Language> _languageRepository;
    private readonly IRepository<Currency> _currencyRepository;

    public WorkContext(IRepository<Customer> customerRepository, IRepository<Language> languageRepository, IRepository<Currency> currencyRepository)
    {
        _customerRepository = customerRepository;
        _languageRepository = languageRepository;
        _currencyRepository = currencyRepository;
    }

    public async Task<Customer> GetCurrentCustomerAsync() => (await _customerRepository.Table.OrderBy(c => c.Id).ToListAsync()).FirstOrDefault();

    public async Task<Language> GetWorkingLanguageAsync() =>
        (await _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ToListAsync()).FirstOrDefault() ?? new Language();

    public async Task<Currency> GetWorkingCurrencyAsync() => (await _currencyRepository.Table.OrderBy(c => c.Id).ToListAsync()).FirstOrDefault();
}

public class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreContext _storeContext;
    private readonly IHostApplicationLifetime _applicationLifetime;

    public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext, IHostApplicationLifetime applicationLifetime)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeContext = storeContext;
        _applicationLifetime = applicationLifetime;
    }

    /// <summary>The request's scheme, host and base path, else the store's URL; ends with '/'.</summary>
    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        var location = request != null ? $"{request.Scheme}://{request.Host}{request.PathBase}" : _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url;
        return location?.TrimEnd('/') + "/";
    }

    public void RestartAppDomain() => _applicationLifetime.StopApplication();
}
