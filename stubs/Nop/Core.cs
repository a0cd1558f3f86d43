// Stand-in for the nopCommerce host (Nop.Core): only the members the plug-in calls and the
// example needs to load it. Settings, locale texts and installed plug-ins are kept in App_Data;
// pictures in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class NopVersion
    {
        public const string CurrentVersion = "4.00";
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        bool IsCurrentConnectionSecured();
        string GetCurrentIpAddress();
    }

    /// <summary>Answers from the current request; with no request, from the current store.</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
        }

        public virtual string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return _storeService.GetAllStores().First().Url;
            var scheme = useSsl ?? IsCurrentConnectionSecured() ? "https" : "http";
            return $"{scheme}://{request.Host}{request.PathBase}/";
        }

        public virtual bool IsCurrentConnectionSecured() => _httpContextAccessor.HttpContext?.Request.IsHttps ?? false;

        public virtual string GetCurrentIpAddress() => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }

    public interface IStoreContext
    {
        Store CurrentStore { get; }
    }

    /// <summary>The store whose URL names the request's host, else the first store.</summary>
    public class StoreContext : IStoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;

        public StoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
        }

        public Store CurrentStore
        {
            get
            {
                var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
                var stores = _storeService.GetAllStores();
                // This stub matches the host of each store's Url, whereas nopCommerce matches the
                // request host against the store's comma-separated Hosts list, which this Store
                // lacks.
                return stores.FirstOrDefault(s => host != null && new Uri(s.Url).Host == host) ?? stores.First();
            }
        }
    }

    public interface IWorkContext
    {
        Customer CurrentCustomer { get; set; }
    }

    /// <summary>One signed-in customer: the store's administrator unless set otherwise.</summary>
    public class WorkContext : IWorkContext
    {
        /// <summary>
        /// This stub always uses a fixed customer with id 1 and the ManagePlugins permission and
        /// never reads the request, unlike nopCommerce's work context, which finds the customer
        /// from the request's authentication or guest cookie.
        /// </summary>
        public Customer CurrentCustomer { get; set; } = new Customer { Id = 1, PermissionSystemNames = { "ManagePlugins" } };
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
        public string SecureUrl { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public List<string> PermissionSystemNames { get; } = new List<string>();
        /// <summary>The store whose settings the admin pages edit (0: all stores).</summary>
        public int AdminAreaStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public byte[] PictureBinary { get; set; }
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
        public string AltAttribute { get; set; }
        public string TitleAttribute { get; set; }
        public bool IsNew { get; set; }
    }

    public enum PictureType { Entity = 1, Avatar = 10 }

    public enum ResizeType { LongestSide, Width, Height }

    public class MediaSettings : ISettings
    {
        public int DefaultImageQuality { get; set; } = 80;
        public bool MultipleThumbDirectories { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class ProductPicture : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Seo
{
    public class SeoSettings : ISettings
    {
        public bool EnableJsBundling { get; set; }
        public bool EnableCssBundling { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }

    /// <summary>Bound from the "Nop" section of appsettings.json.</summary>
    public class NopConfig
    {
        public string AzureBlobStorageConnectionString { get; set; }
        public string AzureBlobStorageContainerName { get; set; }
        public string AzureBlobStorageEndPoint { get; set; }
    }
}

namespace Nop.Core.Caching
{
    public interface ICacheManager
    {
        T Get<T>(string key, Func<T> acquire);
        T Get<T>(string key, int cacheTime, Func<T> acquire);
        void Set(string key, object data, int cacheTime);
        void RemoveByPattern(string pattern);
    }

    public interface IStaticCacheManager : ICacheManager { }

    /// <summary>A memory cache; cache times are in minutes.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, Tuple<object, DateTime>> _entries = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

        public T Get<T>(string key, Func<T> acquire) => Get(key, 60, acquire);

        public T Get<T>(string key, int cacheTime, Func<T> acquire)
        {
            if (_entries.TryGetValue(key, out var entry) && entry.Item2 > DateTime.UtcNow)
                return (T)entry.Item1;
            var data = acquire();
            Set(key, data, cacheTime);
            return data;
        }

        public void Set(string key, object data, int cacheTime)
        {
            if (data != null && cacheTime > 0)
                _entries[key] = Tuple.Create(data, DateTime.UtcNow.AddMinutes(cacheTime));
        }

        public void RemoveByPattern(string pattern)
        {
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
            foreach (var key in _entries.Keys.Where(k => regex.IsMatch(k)))
                _entries.TryRemove(key, out _);
        }
    }
}

namespace Nop.Core.Data
{
    public interface IRepository<T> where T : BaseEntity
    {
        T GetById(object id);
        void Insert(T entity);
        void Update(T entity);
    }

    /// <summary>Keeps entities in memory, numbering new ones.</summary>
    public class MemoryRepository<T> : IRepository<T> where T : BaseEntity
    {
        private readonly ConcurrentDictionary<int, T> _entities = new ConcurrentDictionary<int, T>();

        public T GetById(object id) => _entities.TryGetValue(Convert.ToInt32(id), out var entity) ? entity : null;

        /// <summary>
        /// In this stub the id is one more than the highest held, so the first insert gets 1; in
        /// nopCommerce the database assigns it.
        /// </summary>
        public void Insert(T entity)
        {
            lock (_entities)
                entity.Id = _entities.Keys.DefaultIfEmpty(0).Max() + 1;
            _entities[entity.Id] = entity;
        }

        public void Update(T entity) => _entities[entity.Id] = entity;
    }
}

namespace Nop.Data
{
    /// <summary>The host's database; the stand-in keeps its data in memory and in App_Data.</summary>
    public interface IDbContext { }

    public interface IDataProvider { }

    /// <summary>
    /// This class is empty here, whereas nopCommerce's database context exposes Entity Framework
    /// sets, queries and SQL execution.
    /// </summary>
    public class MemoryDataContext : IDbContext, IDataProvider { }
}
