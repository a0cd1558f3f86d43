// Stand-in for the nopCommerce host (Nop.Web.Framework): the base controller and its helpers, the
// admin menu, routes, display names and the host's own page head builder (which never bundles).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Seo;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller { }

    /// <summary>Selects the action only when the posted form holds one of the named buttons.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) { _submitButtonNames = submitButtonNames; }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
        }
    }

    public static class ControllerExtensions
    {
        /// <summary>0 (all stores) with fewer than two stores; else the store the admin chose.</summary>
        public static int GetActiveStoreScopeConfiguration(this Controller controller, IStoreService storeService, IWorkContext workContext)
        {
            if (storeService.GetAllStores().Count < 2)
                return 0;
            var storeId = workContext.CurrentCustomer.AdminAreaStoreScopeConfiguration;
            return storeService.GetStoreById(storeId) != null ? storeId : 0;
        }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public string IconClass { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
    }

    public interface IAdminMenuPlugin : IPlugin
    {
        void ManageSiteMap(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IRouteBuilder routeBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Shows the locale text of the key (the key itself when there is none).</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) { }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResource(DisplayNameValue);
    }
}

namespace Nop.Web.Framework.UI
{
    public enum ResourceLocation { Head, Footer }

    public interface IPageHeadBuilder
    {
        void AddScriptParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle, bool isAsync);
        void AppendScriptParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle, bool isAsync);
        string GenerateScripts(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null);
        void AddCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false);
        void AppendCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false);
        string GenerateCssFiles(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null);
    }

    /// <summary>The host's builder: one tag a distinct part, on the store's own URLs.</summary>
    public class PageHeadBuilder : IPageHeadBuilder
    {
        private readonly Dictionary<ResourceLocation, List<Tuple<string, bool>>> _scriptParts = new Dictionary<ResourceLocation, List<Tuple<string, bool>>>();
        private readonly Dictionary<ResourceLocation, List<string>> _cssParts = new Dictionary<ResourceLocation, List<string>>();

        /// <summary>
        /// The SEO settings, hosting environment and cache are ignored. nopCommerce's builder uses
        /// them to decide on bundling and to cache bundled files, which this stub never makes.
        /// </summary>
        public PageHeadBuilder(SeoSettings seoSettings, IHostingEnvironment hostingEnvironment, IStaticCacheManager cacheManager) { }

        private static List<T> Parts<T>(Dictionary<ResourceLocation, List<T>> parts, ResourceLocation location)
            => parts.TryGetValue(location, out var list) ? list : parts[location] = new List<T>();

        public virtual void AddScriptParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle, bool isAsync)
        {
            if (!string.IsNullOrEmpty(src))
                Parts(_scriptParts, location).Add(Tuple.Create(src, isAsync));
        }

        public virtual void AppendScriptParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle, bool isAsync)
        {
            if (!string.IsNullOrEmpty(src))
                Parts(_scriptParts, location).Insert(0, Tuple.Create(src, isAsync));
        }

        /// <summary>
        /// bundleFiles, excludeFromBundle and debugSrc are never used: each distinct src gets its
        /// own tag. nopCommerce instead, with bundling on, joins the parts that are not excluded
        /// into one file.
        /// </summary>
        public virtual string GenerateScripts(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null)
            => string.Concat(Parts(_scriptParts, location).GroupBy(p => p.Item1)
                .Select(p => $"<script src=\"{urlHelper.Content(p.Key)}\"{(p.First().Item2 ? " async" : "")}></script>{Environment.NewLine}"));

        public virtual void AddCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false)
        {
            if (!string.IsNullOrEmpty(src))
                Parts(_cssParts, location).Add(src);
        }

        public virtual void AppendCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false)
        {
            if (!string.IsNullOrEmpty(src))
                Parts(_cssParts, location).Insert(0, src);
        }

        public virtual string GenerateCssFiles(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null)
            => string.Concat(Parts(_cssParts, location).Distinct()
                .Select(src => $"<link href=\"{urlHelper.Content(src)}\" rel=\"stylesheet\" type=\"text/css\" />{Environment.NewLine}"));

        /// <summary>A name made from the parts, the same for the same parts in the same order.</summary>
        protected virtual string GetBundleFileName(string[] parts)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", parts))).Select(b => b.ToString("x2")));
        }
    }
}
