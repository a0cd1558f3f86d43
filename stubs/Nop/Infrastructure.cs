// Stand-in for the nopCommerce host (Nop.Core.Infrastructure, Nop.Core.Plugins): the engine that
// resolves services, the type finder, start-up tasks, dependency registrars and the plug-in list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;

namespace Nop.Core.Infrastructure
{
    public interface IEngine
    {
        T Resolve<T>();
        object ResolveUnregistered(Type type);
    }

    /// <summary>Resolves from the current request's scope, or from the container outside a request.</summary>
    public class NopEngine : IEngine
    {
        private readonly IServiceProvider _serviceProvider;

        public NopEngine(IServiceProvider serviceProvider) { _serviceProvider = serviceProvider; }

        private IServiceProvider Provider => _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _serviceProvider;

        public T Resolve<T>() => Provider.GetRequiredService<T>();

        public object ResolveUnregistered(Type type) => ActivatorUtilities.CreateInstance(Provider, type);
    }

    public static class EngineContext
    {
        public static IEngine Current { get; set; }
    }

    public interface ITypeFinder
    {
        IEnumerable<Type> FindClassesOfType<T>();
    }

    /// <summary>Finds concrete classes in the loaded assemblies, framework assemblies left out.</summary>
    public class AppDomainTypeFinder : ITypeFinder
    {
        private static readonly string[] Skipped = { "System", "Microsoft", "mscorlib", "netstandard", "Mono", "Autofac", "Newtonsoft", "xunit", "WindowsAzure" };

        public IEnumerable<Type> FindClassesOfType<T>()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !Skipped.Any(a.FullName.StartsWith)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
                    yield return type;
            }
        }
    }

    public interface IStartupTask
    {
        void Execute();
        int Order { get; }
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config);
        int Order { get; }
    }
}

namespace Nop.Core.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        void Install();
        void Uninstall();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual void Install() => PluginManager.MarkPluginAsInstalled(PluginDescriptor.SystemName, true);

        public virtual void Uninstall() => PluginManager.MarkPluginAsInstalled(PluginDescriptor.SystemName, false);
    }

    public enum LoadPluginsMode { All, InstalledOnly }

    /// <summary>A plug-in as its Description.txt tells it.</summary>
    public class PluginDescriptor
    {
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        public T Instance<T>() where T : class, IPlugin
        {
            var plugin = (T)Nop.Core.Infrastructure.EngineContext.Current.ResolveUnregistered(PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    /// <summary>
    /// Reads each Plugins/*/Description.txt and loads the assembly it names; the installed ones are
    /// listed in App_Data/InstalledPlugins.txt. As in nopCommerce, a change of that list takes effect
    /// on the services at the next start.
    /// </summary>
    public static class PluginManager
    {
        private static string _installedFile;

        public static IList<PluginDescriptor> ReferencedPlugins { get; private set; } = new List<PluginDescriptor>();

        /// <summary>
        /// This stub reads only four keys from Description.txt and loads the assembly where it
        /// lies, whereas nopCommerce also reads keys such as SupportedVersions and Group and first
        /// copies plug-in assemblies to a shadow-copy folder.
        /// </summary>
        public static void Initialize(string contentRootPath)
        {
            _installedFile = Path.Combine(contentRootPath, "App_Data", "InstalledPlugins.txt");
            var installed = File.Exists(_installedFile) ? File.ReadAllLines(_installedFile) : new string[0];
            var pluginsFolder = Path.Combine(contentRootPath, "Plugins");
            var descriptors = new List<PluginDescriptor>();
            foreach (var file in Directory.Exists(pluginsFolder) ? Directory.GetFiles(pluginsFolder, "Description.txt", SearchOption.AllDirectories) : new string[0])
            {
                var values = File.ReadAllLines(file).Where(l => l.Contains(":"))
                    .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                string Value(string key) => values.TryGetValue(key, out var v) ? v : null;
                var descriptor = new PluginDescriptor
                {
                    FriendlyName = Value("FriendlyName"), SystemName = Value("SystemName"),
                    Version = Value("Version"), FileName = Value("FileName")
                };
                descriptor.Installed = installed.Contains(descriptor.SystemName);
                var assemblyName = Path.GetFileNameWithoutExtension(descriptor.FileName);
                Assembly assembly;
                try { assembly = Assembly.Load(assemblyName); }
                catch (FileNotFoundException) { assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(file), descriptor.FileName)); }
                descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
                descriptors.Add(descriptor);
            }
            ReferencedPlugins = descriptors;
        }

        public static void MarkPluginAsInstalled(string systemName, bool installed)
        {
            var names = (File.Exists(_installedFile) ? File.ReadAllLines(_installedFile) : new string[0]).Where(n => n != systemName).ToList();
            if (installed)
                names.Add(systemName);
            Directory.CreateDirectory(Path.GetDirectoryName(_installedFile));
            File.WriteAllLines(_installedFile, names);
            ReferencedPlugins.First(p => p.SystemName == systemName).Installed = installed;
        }
    }

    public interface IPluginFinder
    {
        PluginDescriptor GetPluginDescriptorBySystemName(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly);
        IEnumerable<PluginDescriptor> GetPluginDescriptors(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly);
    }

    public class PluginFinder : IPluginFinder
    {
        /// <summary>
        /// This stub filters only by the installed flag, while nopCommerce's finder also takes a
        /// customer, a store id and a group and filters by them.
        /// </summary>
        public IEnumerable<PluginDescriptor> GetPluginDescriptors(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            => PluginManager.ReferencedPlugins.Where(p => loadMode == LoadPluginsMode.All || p.Installed);

        public PluginDescriptor GetPluginDescriptorBySystemName(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            => GetPluginDescriptors(loadMode).FirstOrDefault(p => p.SystemName == systemName);
    }
}
