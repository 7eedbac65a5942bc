// Stand-in for the nopCommerce host's Nop.Services library: settings, localization, events,
// logging, ACL, store mapping, activity log, customers, stores and plugins. Each service does its
// work on the host's database; nothing is canned.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace Nop.Services
{
    public static class Extensions
    {
        /// <summary>The enum's values as a select list with localized texts.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<Localization.ILocalizationService>();
            var items = new List<object>();
            foreach (var value in Enum.GetValues<TEnum>())
                items.Add(new { ID = Convert.ToInt32(value), Name = await localizationService.GetLocalizedEnumAsync(value) });

            return new SelectList(items, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings stored as "type.property" rows per store, with fall-back to all stores (0).</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string Key(Type type, string property) => (type.Name + "." + property).ToLowerInvariant();

        private static string PropertyName<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            ((MemberExpression)keySelector.Body).Member.Name;

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var prefix = type.Name.ToLowerInvariant() + ".";
            var stored = await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix) && (s.StoreId == 0 || s.StoreId == storeId)).ToListAsync();
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var setting = stored.Where(s => s.Name == Key(type, property.Name)).OrderByDescending(s => s.StoreId).FirstOrDefault();
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                if (setting != null && converter.CanConvertFrom(typeof(string)))
                    property.SetValue(settings, converter.ConvertFromInvariantString(setting.Value ?? string.Empty));
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetAsync(typeof(T), property.Name, property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetAsync(typeof(T), PropertyName(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            var key = Key(typeof(T), PropertyName(keySelector));
            var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting != null)
                await _settingRepository.DeleteAsync(setting);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = Key(typeof(T), PropertyName(keySelector));
            return await _settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public Task ClearCacheAsync() => Task.CompletedTask;

        private async Task SetAsync(Type type, string property, object value, int storeId)
        {
            var key = Key(type, property);
            var text = value == null ? string.Empty : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Calls every registered consumer of the event.</summary>
    public class EventPublisher : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            var consumers = (IEnumerable<IConsumer<TEvent>>)EngineContext.Current.Resolve(typeof(IEnumerable<IConsumer<TEvent>>));
            foreach (var consumer in consumers)
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        public Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);

        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ToListAsync();
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity;
    }

    /// <summary>Resources per language; a missing key answers with the key.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        private readonly ILanguageService _languageService;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<LocalizedProperty> localizedPropertyRepository,
            ILanguageService languageService, IWorkContext workContext)
        {
            _resourceRepository = resourceRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _languageService = languageService;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync()).Id);

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == languageId && r.ResourceName == key);
            if (resource != null)
                return resource.ResourceValue;
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in await LanguagesAsync(languageId))
            {
                foreach (var (name, value) in resources)
                {
                    var key = name.ToLowerInvariant();
                    var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language.Id && r.ResourceName == key);
                    if (resource == null)
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = value });
                    else
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var keys = resourceNames.Select(n => n.ToLowerInvariant()).ToList();
            var records = await _resourceRepository.Table.Where(r => keys.Contains(r.ResourceName) && (languageId == null || r.LanguageId == languageId)).ToListAsync();
            await _resourceRepository.DeleteAsync(records);
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            var records = await _resourceRepository.Table.Where(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId)).ToListAsync();
            await _resourceRepository.DeleteAsync(records);
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key, languageId ?? (await _workContext.GetWorkingLanguageAsync()).Id, returnEmptyIfNotFound: true);
            //no resource: the value's name split into words
            return string.IsNullOrEmpty(text) ? Regex.Replace(enumValue.ToString(), "(\\B[A-Z])", " $1") : text;
        }

        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity
        {
            var property = ((MemberExpression)keySelector.Body).Member.Name;
            var group = typeof(TEntity).Name;
            var language = languageId ?? (await _workContext.GetWorkingLanguageAsync()).Id;
            var localized = await _localizedPropertyRepository.Table.FirstOrDefaultAsync(p =>
                p.EntityId == entity.Id && p.LanguageId == language && p.LocaleKeyGroup == group && p.LocaleKey == property);
            if (localized != null && !string.IsNullOrEmpty(localized.LocaleValue))
                return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(localized.LocaleValue);
            return keySelector.Compile()(entity);
        }

        private async Task<IList<Language>> LanguagesAsync(int? languageId) =>
            languageId.HasValue
                ? new List<Language> { await _languageService.GetLanguageByIdAsync(languageId.Value) }
                : await _languageService.GetAllLanguagesAsync(true);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null);
        Task WarningAsync(string message, Exception exception = null);
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Writes log entries into the Log table.</summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        public Task InformationAsync(string message, Exception exception = null) => InsertAsync(20, message, exception);
        public Task WarningAsync(string message, Exception exception = null) => InsertAsync(30, message, exception);
        public Task ErrorAsync(string message, Exception exception = null) => InsertAsync(40, message, exception);

        private Task InsertAsync(int level, string message, Exception exception) =>
            _logRepository.InsertAsync(new Log { LogLevelId = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
    }

    public interface ICustomerActivityService
    {
        Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    /// <summary>Records activity of the current customer; an unknown or disabled keyword is skipped.</summary>
    public class CustomerActivityService : ICustomerActivityService
    {
        private readonly IRepository<ActivityLogType> _typeRepository;
        private readonly IRepository<ActivityLog> _activityRepository;
        private readonly IWorkContext _workContext;

        public CustomerActivityService(IRepository<ActivityLogType> typeRepository, IRepository<ActivityLog> activityRepository, IWorkContext workContext)
        {
            _typeRepository = typeRepository;
            _activityRepository = activityRepository;
            _workContext = workContext;
        }

        public async Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null)
        {
            var type = await _typeRepository.Table.FirstOrDefaultAsync(t => t.SystemKeyword == systemKeyword);
            if (type?.Enabled != true)
                return null;

            var activity = new ActivityLog
            {
                ActivityLogTypeId = type.Id,
                EntityId = entity?.Id,
                EntityName = entity?.GetType().Name,
                CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id,
                Comment = comment,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _activityRepository.InsertAsync(activity);
            return activity;
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
        Task<int[]> GetCustomerRoleIdsAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _customerRepository = customerRepository;
            _roleRepository = roleRepository;
            _mappingRepository = mappingRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
            await _roleRepository.Table.Where(r => showHidden || r.Active).OrderBy(r => r.Id).ToListAsync();

        public async Task<int[]> GetCustomerRoleIdsAsync(Customer customer) =>
            (await _mappingRepository.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId).ToListAsync()).ToArray();
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Sign-in is not rebuilt: the signed-in admin has every permission.</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }

    public interface IAclService
    {
        Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported;
        Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported;
        Task DeleteAclRecordAsync(AclRecord aclRecord);
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, Customer customer) where TEntity : BaseEntity, IAclSupported;
    }

    /// <summary>Access control lists of entities by customer role.</summary>
    public class AclService : IAclService
    {
        private readonly IRepository<AclRecord> _aclRepository;
        private readonly Customers.ICustomerService _customerService;

        public AclService(IRepository<AclRecord> aclRepository, Customers.ICustomerService customerService)
        {
            _aclRepository = aclRepository;
            _customerService = customerService;
        }

        public async Task<IList<AclRecord>> GetAclRecordsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity, IAclSupported
        {
            var name = typeof(TEntity).Name;
            return await _aclRepository.Table.Where(a => a.EntityId == entity.Id && a.EntityName == name).ToListAsync();
        }

        public Task InsertAclRecordAsync<TEntity>(TEntity entity, int customerRoleId) where TEntity : BaseEntity, IAclSupported =>
            _aclRepository.InsertAsync(new AclRecord { EntityId = entity.Id, EntityName = typeof(TEntity).Name, CustomerRoleId = customerRoleId });

        public Task DeleteAclRecordAsync(AclRecord aclRecord) => _aclRepository.DeleteAsync(aclRecord);

        public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, Customer customer) where TEntity : BaseEntity, IAclSupported
        {
            if (entity == null || customer == null)
                return false;
            if (!entity.SubjectToAcl)
                return true;
            var roles = await _customerService.GetCustomerRoleIdsAsync(customer);
            return (await GetAclRecordsAsync(entity)).Any(a => roles.Contains(a.CustomerRoleId));
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public async Task<IList<Store>> GetAllStoresAsync() => await _storeRepository.Table.OrderBy(s => s.Id).ToListAsync();

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    public interface IStoreMappingService
    {
        Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
        Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    /// <summary>Limits entities to the stores they are mapped to.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        private readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository) => _storeMappingRepository = storeMappingRepository;

        public Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
        {
            var name = typeof(TEntity).Name;
            var mappedIds = _storeMappingRepository.Table.Where(m => m.EntityName == name && m.StoreId == storeId).Select(m => m.EntityId);
            return Task.FromResult(query.Where(e => !e.LimitedToStores || mappedIds.Contains(e.Id)));
        }

        public Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported =>
            _storeMappingRepository.InsertAsync(new StoreMapping { EntityId = entity.Id, EntityName = typeof(TEntity).Name, StoreId = storeId });
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin { }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Seo
{
    /// <summary>Named by the plug-in's usings only; the host keeps no search-engine names.</summary>
    public interface IUrlRecordService { }
}
