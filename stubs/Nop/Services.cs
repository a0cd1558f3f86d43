// Stand-in for the nopCommerce host (Nop.Services): settings, locale texts, permissions, log,
// stores and SEO names, done plainly. Settings and locale texts are kept in App_Data as JSON.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;

namespace Nop.Services
{
    /// <summary>A string dictionary kept in a JSON file under App_Data.</summary>
    public class JsonFileStore
    {
        private readonly string _path;

        public JsonFileStore(IHostingEnvironment hostingEnvironment, string fileName)
        {
            _path = Path.Combine(hostingEnvironment.ContentRootPath, "App_Data", fileName);
        }

        public Dictionary<string, string> Load()
            => File.Exists(_path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) : new Dictionary<string, string>();

        public void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        T LoadSetting<T>(int storeId = 0) where T : ISettings, new();
        ISettings LoadSetting(Type type, int storeId = 0);
        T GetSettingByKey<T>(string key, T defaultValue = default(T), int storeId = 0);
        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new();
        void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        void ClearCache();
    }

    /// <summary>
    /// Keys are "classname.propertyname" in lower case, one value a store (0: shared); a store's
    /// own value wins over the shared one. Values are read through a cache that ClearCache drops.
    /// </summary>
    public class SettingService : ISettingService
    {
        /// <summary>
        /// Settings are kept in App_Data/Settings.json here, where nopCommerce keeps them in its
        /// database. Each key carries its store as a prefix, as in
        /// "2:cdnpluginsettings.domainnames".
        /// </summary>
        private readonly JsonFileStore _store;
        private Dictionary<string, string> _cache;

        public SettingService(IHostingEnvironment hostingEnvironment)
        {
            _store = new JsonFileStore(hostingEnvironment, "Settings.json");
        }

        private Dictionary<string, string> Values => _cache ?? (_cache = _store.Load());

        private static string Key(string key, int storeId) => storeId + ":" + key.Trim().ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
            => typeof(T).Name + "." + ((MemberExpression)keySelector.Body).Member.Name;

        public T GetSettingByKey<T>(string key, T defaultValue = default(T), int storeId = 0)
        {
            if (!Values.TryGetValue(Key(key, storeId), out var value) && !Values.TryGetValue(Key(key, 0), out value))
                return defaultValue;
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        public T LoadSetting<T>(int storeId = 0) where T : ISettings, new() => (T)LoadSetting(typeof(T), storeId);

        public ISettings LoadSetting(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanWrite))
            {
                var name = type.Name + "." + property.Name;
                if (Values.TryGetValue(Key(name, storeId), out var value) || Values.TryGetValue(Key(name, 0), out value))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }
            return settings;
        }

        public bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => Values.ContainsKey(Key(Key(keySelector), storeId));

        public void SaveSetting<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                Values[Key(typeof(T).Name + "." + property.Name, storeId)] = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings)) ?? string.Empty;
            _store.Save(Values);
        }

        public void SaveSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            Values[Key(Key(keySelector), storeId)] = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(keySelector.Compile()(settings)) ?? string.Empty;
            _store.Save(Values);
            if (clearCache)
                ClearCache();
        }

        public void DeleteSetting<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            Values.Remove(Key(Key(keySelector), storeId));
            _store.Save(Values);
        }

        public void ClearCache() => _cache = null;
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        string GetResource(string resourceKey);
        void InsertOrUpdateResource(string resourceName, string resourceValue);
        void DeleteResource(string resourceName);
    }

    /// <summary>The store's one language; a missing text shows its key.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly JsonFileStore _store;
        private Dictionary<string, string> _values;

        public LocalizationService(IHostingEnvironment hostingEnvironment)
        {
            _store = new JsonFileStore(hostingEnvironment, "LocaleStringResources.json");
        }

        private Dictionary<string, string> Values => _values ?? (_values = _store.Load());

        public string GetResource(string resourceKey) => Values.TryGetValue(resourceKey.ToLowerInvariant(), out var value) ? value : resourceKey;

        public void InsertOrUpdateResource(string resourceName, string resourceValue)
        {
            Values[resourceName.ToLowerInvariant()] = resourceValue;
            _store.Save(Values);
        }

        public void DeleteResource(string resourceName)
        {
            Values.Remove(resourceName.ToLowerInvariant());
            _store.Save(Values);
        }
    }

    public static class LocalizationExtensions
    {
        public static void AddOrUpdatePluginLocaleResource(this BasePlugin plugin, string resourceName, string resourceValue)
            => EngineContext.Current.Resolve<ILocalizationService>().InsertOrUpdateResource(resourceName, resourceValue);

        public static void DeletePluginLocaleResource(this BasePlugin plugin, string resourceName)
            => EngineContext.Current.Resolve<ILocalizationService>().DeleteResource(resourceName);
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManagePlugins = new PermissionRecord { SystemName = "ManagePlugins" };
    }

    public interface IPermissionService
    {
        bool Authorize(PermissionRecord permission);
    }

    /// <summary>Grants what the current customer holds.</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext) { _workContext = workContext; }

        /// <summary>
        /// nopCommerce authorizes through the permission records of the customer's roles. This stub
        /// instead checks a list of permission names held on the customer, and denies when there is
        /// no current customer.
        /// </summary>
        public bool Authorize(PermissionRecord permission) => _workContext.CurrentCustomer?.PermissionSystemNames.Contains(permission.SystemName) == true;
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception = null);
    }

    /// <summary>Keeps the log in memory and writes it to the console.</summary>
    public class Logger : ILogger
    {
        public List<string> Entries { get; } = new List<string>();

        /// <summary>
        /// nopCommerce's logger writes entries to its database. This one does not, and Entries
        /// keeps only the message, without the exception.
        /// </summary>
        public void Error(string message, Exception exception = null)
        {
            lock (Entries)
                Entries.Add(message);
            Console.Error.WriteLine("Error: " + message + (exception == null ? "" : " " + exception));
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        IList<Store> GetAllStores();
        Store GetStoreById(int storeId);
    }

    /// <summary>The stores listed in appsettings.json under "Stores".</summary>
    public class StoreService : IStoreService
    {
        private readonly IList<Store> _stores;

        /// <summary>
        /// nopCommerce loads stores from its database. This stub builds them once from
        /// configuration, so a missing or non-numeric Id makes int.Parse throw here.
        /// </summary>
        public StoreService(IConfiguration configuration)
        {
            _stores = configuration.GetSection("Stores").GetChildren().Select(s => new Store
            {
                Id = int.Parse(s["Id"]), Url = s["Url"], SecureUrl = s["SecureUrl"], SslEnabled = s["SslEnabled"] == "true"
            }).ToList();
        }

        public IList<Store> GetAllStores() => _stores;

        public Store GetStoreById(int storeId) => _stores.FirstOrDefault(s => s.Id == storeId);
    }
}

namespace Nop.Services.Seo
{
    public static class SeoExtensions
    {
        /// <summary>Lower case letters, digits, '-' and '_'; spaces become '-'.</summary>
        public static string GetSeName(string name)
        {
            var result = new StringBuilder();
            foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
            {
                if (c == ' ')
                    result.Append('-');
                else if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                    result.Append(c);
            }
            var seName = result.ToString();
            while (seName.Contains("--"))
                seName = seName.Replace("--", "-");
            return seName;
        }
    }
}

namespace Nop.Services.Events
{
    /// <summary>The host's event bus: the plug-in only hands it on.</summary>
    public interface IEventPublisher { }

    /// <summary>
    /// Has no members, unlike nopCommerce's event publisher, which hands published events on to
    /// their consumers.
    /// </summary>
    public class EventPublisher : IEventPublisher { }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : IPlugin { }
}
