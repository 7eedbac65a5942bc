// Stand-in for the nopCommerce host's Nop.Web.Framework and the admin area's shared pieces: model
// bases, grid helpers, select-list factories, mapping by property name, validators, MVC filters,
// the admin menu and system warnings.
using System.ComponentModel;
using System.Reflection;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel { }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }

    public interface IAclSupportedModel
    {
        IList<int> SelectedCustomerRoleIds { get; set; }
        IList<SelectListItem> AvailableCustomerRoles { get; set; }
    }

    /// <summary>Grid request: DataTables' draw, start and length.</summary>
    public record BaseSearchModel : BaseNopModel
    {
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = 15;
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length > 0 ? Length : 15;
        public string AvailablePageSizes { get; set; }

        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "15, 50, 100")
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            var data = new List<TModel>();
            await foreach (var item in dataFillFunction())
                data.Add(item);
            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Extensions
{
    public static class CommonExtensions
    {
        /// <summary>True when the list offers fewer than two real choices.</summary>
        public static bool SelectionIsNotPossible(this IList<SelectListItem> items, bool ignoreZeroValue = true) =>
            items == null || items.Count(item => !ignoreZeroValue || item.Value != "0") < 2;
    }
}

namespace Nop.Web.Framework.Factories
{
    public interface IAclSupportedModelFactory
    {
        Task PrepareModelCustomerRolesAsync<TModel>(TModel model, string entityName) where TModel : IAclSupportedModel;
    }

    public interface IStoreMappingSupportedModelFactory { }

    /// <summary>Fills the customer roles of a model; an existing entity's ACL gives the selection.</summary>
    public class AclSupportedModelFactory : IAclSupportedModelFactory, IStoreMappingSupportedModelFactory
    {
        private readonly Nop.Services.Customers.ICustomerService _customerService;
        private readonly Nop.Data.IRepository<Nop.Core.Domain.Security.AclRecord> _aclRepository;

        public AclSupportedModelFactory(Nop.Services.Customers.ICustomerService customerService, Nop.Data.IRepository<Nop.Core.Domain.Security.AclRecord> aclRepository)
        {
            _customerService = customerService;
            _aclRepository = aclRepository;
        }

        public async Task PrepareModelCustomerRolesAsync<TModel>(TModel model, string entityName) where TModel : IAclSupportedModel
        {
            if (model is BaseNopEntityModel { Id: > 0 } entityModel && !model.SelectedCustomerRoleIds.Any())
                model.SelectedCustomerRoleIds = await _aclRepository.Table.Where(a => a.EntityName == entityName && a.EntityId == entityModel.Id)
                    .Select(a => a.CustomerRoleId).ToListAsync();

            model.AvailableCustomerRoles = (await _customerService.GetAllCustomerRolesAsync(true)).Select(role => new SelectListItem
            {
                Text = role.Name,
                Value = role.Id.ToString(),
                Selected = model.SelectedCustomerRoleIds.Contains(role.Id)
            }).ToList();
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the localization resources.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current customer has the permission.</summary>
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permission) => Permission = permission;

        public string Permission { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(Permission))
                context.Result = new ForbidResult();
        }
    }

    /// <summary>Runs every registered validator of the action's arguments so that ModelState carries their errors.</summary>
    public class ValidationFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values.Where(a => a != null))
            {
                if (context.HttpContext.RequestServices.GetService(typeof(IValidator<>).MakeGenericType(argument.GetType())) is not IValidator validator)
                    continue;
                var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>The action is chosen only when the posted form holds one of the named buttons.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }

    /// <summary>Sets a bool action argument to whether the posted form holds the named button.</summary>
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[_actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(_formKeyName);
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class { }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> message) =>
            rule.WithMessage(message.GetAwaiter().GetResult());
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public string IconClass { get; set; }
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}

namespace Nop.Web.Framework.Events
{
    public class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem) => RootMenuItem = rootMenuItem;

        public Menu.AdminMenuItem RootMenuItem { get; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Controller { }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IBaseAdminModelFactory
    {
        Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
        Task PrepareLanguagesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    /// <summary>Select lists of the stores and languages, with an "All" item first when asked.</summary>
    public class BaseAdminModelFactory : IBaseAdminModelFactory
    {
        private readonly Nop.Services.Stores.IStoreService _storeService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;

        public BaseAdminModelFactory(Nop.Services.Stores.IStoreService storeService, ILanguageService languageService, ILocalizationService localizationService)
        {
            _storeService = storeService;
            _languageService = languageService;
            _localizationService = localizationService;
        }

        public async Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            foreach (var store in await _storeService.GetAllStoresAsync())
                items.Add(new SelectListItem { Value = store.Id.ToString(), Text = store.Name });
            await AddDefaultItemAsync(items, withSpecialDefaultItem, defaultItemText);
        }

        public async Task PrepareLanguagesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
                items.Add(new SelectListItem { Value = language.Id.ToString(), Text = language.Name });
            await AddDefaultItemAsync(items, withSpecialDefaultItem, defaultItemText);
        }

        private async Task AddDefaultItemAsync(IList<SelectListItem> items, bool withSpecialDefaultItem, string defaultItemText)
        {
            if (withSpecialDefaultItem)
                items.Insert(0, new SelectListItem { Value = "0", Text = defaultItemText ?? await _localizationService.GetResourceAsync("Admin.Common.All") });
        }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    /// <summary>Maps entities, models and settings onto each other by property name.</summary>
    public static class MappingExtensions
    {
        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : BaseNopEntityModel, new() => Copy(entity, new TModel());

        public static TEntity ToEntity<TEntity>(this BaseNopEntityModel model) where TEntity : BaseEntity, new() => Copy(model, new TEntity());

        public static TEntity ToEntity<TEntity, TModel>(this TModel model, TEntity entity) where TEntity : BaseEntity where TModel : BaseNopEntityModel => Copy(model, entity);

        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel, new() => Copy(settings, new TModel());

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings) where TSettings : ISettings where TModel : BaseNopModel, ISettingsModel => Copy(model, settings);

        private static TDestination Copy<TDestination>(object source, TDestination destination)
        {
            foreach (var target in typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var from = source.GetType().GetProperty(target.Name, BindingFlags.Public | BindingFlags.Instance);
                if (from != null && from.CanRead && target.PropertyType.IsAssignableFrom(from.PropertyType))
                    target.SetValue(destination, from.GetValue(source));
            }
            return destination;
        }
    }
}
