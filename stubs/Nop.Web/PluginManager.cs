// Stand-in for the nopCommerce host's plugin manager: reads Plugins/*/plugin.json, loads the
// plug-in's assembly, keeps App_Data/plugins.json (installed plug-ins and versions), runs the
// Installation migrations and InstallAsync, UninstallAsync with the migrations' Down, and UpdateAsync.
using System.Reflection;
using System.Text.Json;
using FluentMigrator;
using FluentMigrator.Runner;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Services.Plugins;

namespace Nop.Web;

/// <summary>A plug-in as its plugin.json describes it.</summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Group { get; set; }
    public string Version { get; set; }
    public string FileName { get; set; }
    public string Description { get; set; }
    public Assembly Assembly { get; set; }
    public Type PluginType { get; set; }
}

public static class PluginManager
{
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static string _stateFile;

    public static IList<PluginDescriptor> Plugins { get; private set; } = new List<PluginDescriptor>();

    /// <summary>Finds every plugin.json under Plugins/ and loads its assembly.</summary>
    public static IList<PluginDescriptor> Load(string contentRoot)
    {
        _stateFile = Path.Combine(contentRoot, "App_Data", "plugins.json");
        var folder = Path.Combine(contentRoot, "Plugins");
        Plugins = !Directory.Exists(folder) ? new List<PluginDescriptor>() : Directory.GetFiles(folder, "plugin.json", SearchOption.AllDirectories).Select(file =>
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file), _json);
            var path = Path.Combine(Path.GetDirectoryName(file), descriptor.FileName);
            descriptor.Assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(path))
                ?? Assembly.LoadFrom(path);
            descriptor.PluginType = descriptor.Assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            return descriptor;
        }).ToList();
        return Plugins;
    }

    /// <summary>Installed plug-ins and their versions.</summary>
    public static Dictionary<string, string> Installed() =>
        File.Exists(_stateFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_stateFile)) : null;

    private static void Save(Dictionary<string, string> installed) => File.WriteAllText(_stateFile, JsonSerializer.Serialize(installed, _json));

    public static IPlugin Instance(PluginDescriptor descriptor) =>
        (IPlugin)ActivatorUtilities.CreateInstance((IServiceProvider)EngineContext.Current.Resolve<IServiceProvider>(), descriptor.PluginType);

    /// <summary>
    /// First start: creates the host's tables, seeds them and installs every plug-in. Later starts
    /// update a plug-in whose plugin.json version is newer than the installed one.
    /// </summary>
    public static async Task InitializeAsync(IList<PluginDescriptor> plugins, string contentRoot, string urls)
    {
        var installed = Installed();
        if (installed == null)
        {
            EngineContext.Current.Resolve<IMigrationRunner>().Up(new HostSchemaMigration());
            await SeedData.SeedAsync(contentRoot, urls);
            Save(new Dictionary<string, string>());
            foreach (var plugin in plugins)
                await InstallAsync(plugin);
            return;
        }

        foreach (var plugin in plugins.Where(p => installed.TryGetValue(p.SystemName, out var version) && new Version(p.Version) > new Version(version)))
        {
            await Instance(plugin).UpdateAsync(installed[plugin.SystemName], plugin.Version);
            installed[plugin.SystemName] = plugin.Version;
            Save(installed);
        }
    }

    private static IEnumerable<IMigration> Migrations(PluginDescriptor plugin, MigrationProcessType processType) =>
        plugin.Assembly.GetTypes()
            .Select(t => (Type: t, Attribute: t.GetCustomAttribute<NopMigrationAttribute>()))
            .Where(m => m.Attribute?.TargetMigrationProcess == processType)
            .OrderBy(m => m.Attribute.Version)
            .Select(m => (IMigration)Activator.CreateInstance(m.Type));

    public static async Task InstallAsync(PluginDescriptor plugin)
    {
        var runner = EngineContext.Current.Resolve<IMigrationRunner>();
        foreach (var migration in Migrations(plugin, MigrationProcessType.Installation))
            runner.Up(migration);
        await Instance(plugin).InstallAsync();
        var installed = Installed();
        installed[plugin.SystemName] = plugin.Version;
        Save(installed);
    }

    public static async Task UninstallAsync(PluginDescriptor plugin)
    {
        await Instance(plugin).UninstallAsync();
        var runner = EngineContext.Current.Resolve<IMigrationRunner>();
        foreach (var migration in Migrations(plugin, MigrationProcessType.Installation).Reverse())
            runner.Down(migration);
        var installed = Installed();
        installed.Remove(plugin.SystemName);
        Save(installed);
    }
}

/// <summary>Creates a table for every host entity.</summary>
public class HostSchemaMigration : Migration
{
    public override void Up()
    {
        var tableFor = typeof(Nop.Data.Extensions.FluentMigratorExtensions).GetMethod(nameof(Nop.Data.Extensions.FluentMigratorExtensions.TableFor));
        foreach (var entity in typeof(BaseEntity).Assembly.GetTypes().Where(t => typeof(BaseEntity).IsAssignableFrom(t) && !t.IsAbstract))
            tableFor.MakeGenericMethod(entity).Invoke(null, new object[] { Create });
    }

    public override void Down() { }
}
