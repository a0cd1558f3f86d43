/*
 * Builds the script and stylesheet tags for a page head, and can point their URLs at CDN host
 * names taken from the plugin settings. Callers register script and CSS paths for each
 * ResourceLocation through the Add and Append methods, which fill two per-instance dictionaries.
 * The Generate methods later read those lists and emit HTML tags. When bundling applies, script
 * paths are merged into one file that BundlerMinifier writes under the web root, or, in
 * GenerateScriptss, are registered as a System.Web.Optimization bundle, and a static lock guards
 * registration and builds. CDN host names and each location's CSS output are kept in the injected
 * cache manager, so later calls reuse the first value computed for their key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Optimization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Seo;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Seo;
using Nop.Web.Framework.UI;
using DalmeRen.Plugin.CDN.UI;
using DalmeRen.Plugin.CDN.Infrastructure.Cache;

namespace DalmeRen.Plugin.CDN
{
    /// <summary>
    /// Represents a page head builder
    /// </summary>
    public class CDNPageHeadBuilder : PageHeadBuilder
    {
        #region Fields

        /// <summary>
        /// {0} takes the script URL; the text is the same as the CDN format below, so both produce
        /// identical tags.
        /// </summary>
        private const string JS_SCRIPT_FORMAT_STRING = "<script type=\"text/javascript\" src=\"{0}\"></script>";
        private const string JS_CDN_SCRIPT_FORMAT_STRING = "<script type=\"text/javascript\" src=\"{0}\"></script>";
        /// <summary>
        /// {0} is the script URL and {1} an extra attribute; the callers here pass "defer" for it.
        /// </summary>
        private const string JS_BUNDLE_SCRIPT_FORMAT_STRING = "<script type=\"text/javascript\" src=\"{0}\" {1}></script>";
        /// <summary>
        /// {0} is the stylesheet URL and {1} extra attributes; the callers here pass media="all".
        /// </summary>
        private const string CSS_REFERENCE_FORMAT_STRING = "<link href=\"{0}\" rel=\"stylesheet\" type=\"text/css\" {1} />";

        /// <summary>
        /// Static, so one lock is shared by every instance; it serialises BundleTable registration
        /// and the BundlerMinifier builds below.
        /// </summary>
        private static readonly object s_lock = new object();

        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly SeoSettings _seoSettings;
        /// <summary>
        /// Stylesheet entries per location, filled by AddCssFileParts and AppendCssFileParts and
        /// read by GenerateCssFiles; list order is output order.
        /// </summary>
        private readonly Dictionary<ResourceLocation, List<CssFileEntry>> _cssFileParts;
        /// <summary>
        /// Script entries per location, filled by AddScriptParts and AppendScriptParts and read by
        /// both script generators; list order is output order.
        /// </summary>
        private readonly Dictionary<ResourceLocation, List<ScriptFileEntry>> _scriptParts;
        private readonly CDNPluginSettings cDNPluginSettings;
        private readonly IWebHelper _webHelper;
        private readonly IStoreContext _storeContext;
        private readonly ISettingService _settingService;
        private readonly ILogger _logger;
        private readonly ICacheManager _cacheManager;
        /// <summary>
        /// One processor per instance; its Process call writes a bundle file and is only reached
        /// while s_lock is held.
        /// </summary>
        private BundlerMinifier.BundleFileProcessor BundleFileProcessor;

        #endregion Fields

        #region Ctor

        /// <summary>
        /// Hands the SEO settings, hosting environment and static cache to the base builder and
        /// also keeps its own references, because the methods in this class read these fields.
        /// </summary>
        public CDNPageHeadBuilder(SeoSettings seoSettings,
            IHostingEnvironment hostingEnvironment,
            IStaticCacheManager staticCacheManager,
            CDNPluginSettings cdnPluginSettings,
            IWebHelper webHelper,
            IStoreContext storeContext,
            ISettingService settingService,
            ILogger logger,
            ICacheManager cacheManager) : base(seoSettings, hostingEnvironment, staticCacheManager)
        {
            this._seoSettings = seoSettings;
            this._cssFileParts = new Dictionary<ResourceLocation, List<CssFileEntry>>();
            this._scriptParts = new Dictionary<ResourceLocation, List<ScriptFileEntry>>();
            this.cDNPluginSettings = cdnPluginSettings;
            this._webHelper = webHelper;
            this._storeContext = storeContext;
            this._settingService = settingService;
            this._logger = logger;
            this._hostingEnvironment = hostingEnvironment;
            this._staticCacheManager = staticCacheManager;
            this._cacheManager = cacheManager;

            BundleFileProcessor = new BundlerMinifier.BundleFileProcessor();
        }

        #endregion Ctor

        #region Lazy Load Settings

        /// <summary>
        /// Returns the host prefix for stylesheet URLs, such as "//cdn.example", or the store
        /// location when the connection is secure and CDNSSLDisable is set. The result is stored
        /// under GETDOMAINCSS_ALL_KEY, so the connection check and random pick below run only when
        /// that entry is absent; later calls get the stored value whatever their own connection. On
        /// any exception the error is logged and the factory returns null.
        /// </summary>
        private string CDNCSSDomainName()
        {
            string SSLDomain;

            string ret = _cacheManager.Get(ModelCacheEventConsumer.GETDOMAINCSS_ALL_KEY, () =>
            {
                try
                {
                    // store isCurrentConnectionSecured
                    bool isCurrentConnectionSecured = _storeContext.CurrentStore.SslEnabled;
                    bool CDNSSLDisable = cDNPluginSettings.CDNSSLDisable;

                    string isSecureURL = string.Empty;
                    bool isConnectionSecured = _webHelper.IsCurrentConnectionSecured();
                    var ran = new Random();
                    if (isConnectionSecured)
                    {
                        // On a secure connection, a null or blank setting falls back to the
                        // store's SecureUrl, and if that is also blank, to GetStoreLocation.
                        if (!CDNSSLDisable)
                        {
                            isSecureURL = cDNPluginSettings.CssDomainNames;

                            if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                                isSecureURL = _storeContext.CurrentStore.SecureUrl;

                            if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                                isSecureURL = _webHelper.GetStoreLocation();

                            var SecureList = new List<string>();
                            SecureList = isSecureURL.Split(',').ToList();
                            Uri SecureUri = new Uri(SecureList.ElementAt(ran.Next(SecureList.Count)));
                            // Only Uri.Authority, the host plus any non-default port, is kept, and
                            // any path in the configured URL is dropped; the "//" prefix makes the
                            // browser use the page's own scheme.
                            SSLDomain = "//" + SecureUri.Authority;
                        }
                        else
                        {
                            // With CDNSSLDisable set, secure pages get the full store location
                            // rather than a bare "//host" authority.
                            SSLDomain = _webHelper.GetStoreLocation();
                        }
                    }
                    else
                    {
                        // On a plain connection, a blank setting falls back only to the store's
                        // Url; this branch has no GetStoreLocation step.
                        isSecureURL = cDNPluginSettings.CssDomainNames;

                        if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                            isSecureURL = _storeContext.CurrentStore.Url;

                        var DomainList = new List<string>();
                        DomainList = isSecureURL.Split(',').ToList();
                        // new Uri needs an absolute URL, so a relative or malformed entry throws
                        // and ends in the catch below.
                        Uri DomainUri = new Uri(DomainList.ElementAt(ran.Next(DomainList.Count)));
                        SSLDomain = "//" + DomainUri.Authority;
                    }
                    return SSLDomain;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                    return null;
                }
            });
            return ret;
        }

        /// <summary>
        /// Same selection as CDNCSSDomainName, but it reads JsDomainNames and is cached under
        /// GETDOMAINJS_ALL_KEY, so script and stylesheet hosts are chosen and kept separately.
        /// </summary>
        private string CDNJSDomainName()
        {
            string SSLDomain;

            string ret = _cacheManager.Get(ModelCacheEventConsumer.GETDOMAINJS_ALL_KEY, () =>
            {
                try
                {
                    // store isCurrentConnectionSecured
                    bool isCurrentConnectionSecured = _storeContext.CurrentStore.SslEnabled;
                    bool CDNSSLDisable = cDNPluginSettings.CDNSSLDisable;

                    string isSecureURL = string.Empty;
                    bool isConnectionSecured = _webHelper.IsCurrentConnectionSecured();
                    var ran = new Random();
                    if (isConnectionSecured)
                    {
                        if (!CDNSSLDisable)
                        {
                            isSecureURL = cDNPluginSettings.JsDomainNames;

                            if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                                isSecureURL = _storeContext.CurrentStore.SecureUrl;

                            if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                                isSecureURL = _webHelper.GetStoreLocation();

                            var SecureList = new List<string>();
                            SecureList = isSecureURL.Split(',').ToList();
                            Uri SecureUri = new Uri(SecureList.ElementAt(ran.Next(SecureList.Count)));
                            SSLDomain = "//" + SecureUri.Authority;
                        }
                        else
                        {
                            SSLDomain = _webHelper.GetStoreLocation();
                        }
                    }
                    else
                    {
                        isSecureURL = cDNPluginSettings.JsDomainNames;

                        if (isSecureURL == null || isSecureURL.Trim().Length == 0)
                            isSecureURL = _storeContext.CurrentStore.Url;

                        var DomainList = new List<string>();
                        DomainList = isSecureURL.Split(',').ToList();
                        Uri DomainUri = new Uri(DomainList.ElementAt(ran.Next(DomainList.Count)));
                        SSLDomain = "//" + DomainUri.Authority;
                    }
                    return SSLDomain;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                    return null;
                }
            });
            return ret;
        }
        #endregion Lazy Load Settings

        #region Methods

        /// <summary>
        /// Adds a script entry at the end of the location's list. The list is created even when
        /// part is empty, so such a call only registers the location; debugPart is not stored.
        /// </summary>
        public override void AddScriptParts(ResourceLocation location, string part, string debugPart, bool excludeFromBundle, bool isAsync)
        {
            if (!_scriptParts.ContainsKey(location))
                _scriptParts.Add(location, new List<ScriptFileEntry>());

            if (string.IsNullOrEmpty(part))
                return;

            var scriptEntry = new ScriptFileEntry();
            scriptEntry.SetExcludeFromBundle(excludeFromBundle);
            scriptEntry.SetAsync(isAsync);
            scriptEntry.SetPart(part);
            _scriptParts[location].Add(scriptEntry);
        }

        /// <summary>
        /// Inserts at index 0, so the latest Append is rendered first: Add(a), Add(b), Append(c)
        /// gives c, a, b.
        /// </summary>
        public override void AppendScriptParts(ResourceLocation location, string part, string debugPart, bool excludeFromBundle, bool isAsync)
        {
            if (!_scriptParts.ContainsKey(location))
                _scriptParts.Add(location, new List<ScriptFileEntry>());

            if (string.IsNullOrEmpty(part))
                return;

            var scriptEntry = new ScriptFileEntry();
            scriptEntry.SetExcludeFromBundle(excludeFromBundle);
            scriptEntry.SetAsync(isAsync);
            scriptEntry.SetPart(part);
            _scriptParts[location].Insert(0, scriptEntry);
        }

        /// <summary>
        /// Generates script tags through System.Web.Optimization's BundleTable instead of writing a
        /// file with BundlerMinifier. When bundleFiles is null, bundling applies only if
        /// EnableJsBundling and BundleTable.EnableOptimizations are both true.
        /// </summary>
        public string GenerateScriptss(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null)
        {
            if (!_scriptParts.ContainsKey(location) || _scriptParts[location] == null)
                return string.Empty;

            if (_scriptParts.Count == 0)
                return string.Empty;

            string[] virtualPaths;

            bool isCDNEnabled = cDNPluginSettings.Enable;
            bool isCDNJSEnabled = cDNPluginSettings.EnableJs;

            // use setting if no value is specified
            if (!bundleFiles.HasValue)
                bundleFiles = _seoSettings.EnableJsBundling &&
                              BundleTable.EnableOptimizations;

            // Paths become distinct after projection to strings, so a path added twice appears
            // once, at its first position.
            if (bundleFiles.Value)
            {
                //original paths
                virtualPaths = _scriptParts[location]
                    .Where(x => !x.IsExcludedFromBundle())
                    .Select(x => x.GetPart()).Distinct().ToArray();

                //paths excluded from bundle
                var excludedPaths = _scriptParts[location]
                    .Where(x => x.IsExcludedFromBundle())
                    .Select(x => x.GetPart()).Distinct().ToArray();

                var result = new StringBuilder();

                // With Enable and EnableJs both set, the bundle is registered with the CDN host as
                // its CDN path and rendered through BundleHelper.RenderScript with that host.
                if (isCDNEnabled && isCDNJSEnabled)
                {
                    if (virtualPaths.Length != 0)
                    {
                        // The bundle name is a hash of the non-excluded paths, so the same paths
                        // in the same order reuse one registered bundle.
                        string bundleVirtualPath = this.CSSBundleVirtualPath("~/Document", "/Defaults.cshtml", virtualPaths);
                        CDNJSDomainName();

                        // The check and the add happen inside one lock, so concurrent requests
                        // cannot register the same virtual path twice.
                        lock (s_lock)
                        {
                            if (BundleTable.Bundles.GetBundleFor(bundleVirtualPath) == null)
                            {
                                var bundle = new ScriptBundle(bundleVirtualPath, CDNJSDomainName());
                                // AsIsBundleOrderer keeps the include order, which a script relies
                                // on when it depends on one included before it.
                                bundle.Orderer = new AsIsBundleOrderer();
                                // Turns off file-extension replacement, so each included path is
                                // served as named and not swapped for a variant such as a .min
                                // file.
                                bundle.EnableFileExtensionReplacements = false;
                                bundle.Include(virtualPaths);
                                BundleTable.Bundles.Add(bundle);
                            }
                        }
                        result.AppendLine(BundleHelper.RenderScript(bundleVirtualPath, CDNJSDomainName()).ToString());
                    }
                }
                else
                {
                    if (virtualPaths.Length != 0)
                    {
                        var bundleVirtualPath = this.CSSBundleVirtualPath("~/Document", "/Defaults.cshtml", virtualPaths);

                        lock (s_lock)
                        {
                            if (BundleTable.Bundles.GetBundleFor(bundleVirtualPath) == null)
                            {
                                var bundle = new ScriptBundle(bundleVirtualPath);
                                bundle.Orderer = new AsIsBundleOrderer();
                                bundle.EnableFileExtensionReplacements = false;
                                bundle.Include(virtualPaths);
                                BundleTable.Bundles.Add(bundle);
                                // Clearing the ignore list stops BundleTable from skipping
                                // included files whose names match its ignore patterns.
                                BundleTable.Bundles.IgnoreList.Clear();
                            }
                        }
                        result.AppendLine(Scripts.Render(bundleVirtualPath).ToString());
                    }
                }

                // Excluded paths follow the bundle tag, each in its own script tag.
                foreach (string path in excludedPaths)
                {
                    if (isCDNEnabled && isCDNJSEnabled)
                    {
                        // path.Remove(0, 1) drops the leading "~": "~/js/a.js" with host
                        // "//cdn.example" gives "//cdn.example/js/a.js". This relies on the path
                        // starting with "~", since the first character is removed whatever it is.
                        result.AppendFormat(JS_CDN_SCRIPT_FORMAT_STRING, CDNJSDomainName() + path.Remove(0, 1));
                    }
                    else
                    {
                        result.AppendFormat(JS_SCRIPT_FORMAT_STRING, urlHelper.Content(path));
                    }
                    result.Append(Environment.NewLine);
                }
                return result.ToString();
            }

            // Without bundling, every distinct registered path gets its own tag, in list order.
            var scripts = new StringBuilder();
            foreach (string path in _scriptParts[location].Select(x => x.GetPart()).Distinct())
            {
                if (isCDNEnabled && isCDNJSEnabled)
                {
                    scripts.AppendFormat(JS_CDN_SCRIPT_FORMAT_STRING, CDNJSDomainName() + path.Remove(0, 1));
                }
                else
                {
                    scripts.AppendFormat(JS_CDN_SCRIPT_FORMAT_STRING, urlHelper.Content(path));
                }
                scripts.Append(Environment.NewLine);
            }
            return scripts.ToString();
        }

        /// <summary>
        /// Emits script tags for one location. With bundling on, non-excluded parts are merged by
        /// BundlerMinifier into "bundle/{uid}.js" under the web root and referenced by one deferred
        /// tag, and excluded parts get their own tags. With bundling off, each distinct part gets
        /// its own tag. A URL uses the CDN JS host when Enable and EnableJs are both true, and
        /// otherwise the app-relative URL from urlHelper.
        /// </summary>
        public override string GenerateScripts(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null)
        {
            string[] virtualPaths;
            ScriptFileEntry[] referenceParts;

            if (!_scriptParts.ContainsKey(location) || _scriptParts[location] == null)
                return string.Empty;

            if (!_scriptParts.Any())
                return string.Empty;

            bool isCDNEnabled = cDNPluginSettings.Enable;
            bool isCDNJSEnabled = cDNPluginSettings.EnableJs;

            // use setting if no value is specified
            if (!bundleFiles.HasValue)
                bundleFiles = _seoSettings.EnableJsBundling;

            // Distinct compares ScriptFileEntry by path only, so when one path is registered twice
            // in the same list, the first entry is kept together with its flags.
            if (bundleFiles.Value)
            {
                //bundled paths
                virtualPaths = _scriptParts[location]
                    .Where(x => !x.IsExcludedFromBundle())
                    .Distinct()
                    .Select(x => x.GetPart())
                    .ToArray();

                //parts excluded from bundle
                referenceParts = _scriptParts[location]
                    .Where(x => x.IsExcludedFromBundle())
                    .Distinct()
                    .ToArray();
            }
            else
            {
                // No bundle input when bundling is off; referenceParts then holds every distinct
                // entry in list order.
                virtualPaths = new string[0];

                //all parts
                referenceParts = _scriptParts[location]
                    .Distinct()
                    .ToArray();
            }

            var result = new StringBuilder();

            #region js bundling in bundle directory
            if (bundleFiles.Value)
            {
                // generate single Bundle file path 
                if (virtualPaths.Length > 0)
                {
                    // Makes sure the bundle folder under the web root exists before the processor
                    // writes into it; CreateDirectory does nothing if it is already there.
                    Directory.CreateDirectory(Path.Combine(_hostingEnvironment.WebRootPath, "bundle"));
                    var jsBundle = new BundlerMinifier.Bundle();
                    foreach (var jsFile in virtualPaths)
                    {
                        // This strips the request's PathBase. With PathBase "/shop", "~/js/a.js"
                        // becomes "/shop/js/a.js", the remainder is "/js/a.js", and the file path
                        // is "js/a.js" relative to the web root, where the bundle's config file is.
                        var contentPath = new PathString(urlHelper.Content(jsFile));
                        PathString remainingPath;
                        // With an empty PathBase the match still succeeds and remainingPath is the
                        // whole content path, so "~/js/a.js" yields "js/a.js".
                        contentPath.StartsWithSegments(urlHelper.ActionContext.HttpContext.Request.PathBase, out remainingPath);
                        var filePath = remainingPath.Value.TrimStart('/');

                        // A file not found under the web root is taken from the
                        // content\scripts folder instead.
                        if (!File.Exists(Path.Combine(_hostingEnvironment.WebRootPath, filePath.Replace('/', '\\'))))
                        {
                            // The fallback is prefixed with a backslash, so this input path does
                            // not have the web-root-relative form of the found case.
                            filePath = string.Format(@"\content\scripts\{0}", filePath);
                        }
                        jsBundle.InputFiles.Add(filePath);

                    }
                    // uid is derived from virtualPaths by the base builder's GetBundleFileName and
                    // serves as the output name, the build cache key and the tag URL.
                    var uid = GetBundleFileName(virtualPaths.Select(x => x).ToArray());
                    jsBundle.OutputFileName = @"bundle\" + uid + ".js";
                    // The output name and the tag URLs below share uid, so "~/bundle/{uid}.js"
                    // names the file this build produces.
                    var bundleFileName = _hostingEnvironment.ContentRootPath + @"\wwwroot\" + uid + ".js";
                    jsBundle.FileName = bundleFileName;

                    // limiting builds to every 120 seconds
                    lock (s_lock)
                    {
                        var cacheKey = string.Format("nop.bundling.js.{0}", uid);

                        // First call: no entry exists, so the factory stores and returns true, the
                        // bundle is built, and the key is then set to false for 120. Later calls
                        // read false and skip the build until the entry expires, and the next call
                        // after that rebuilds. The lock keeps two requests from building the same
                        // output at once.
                        if (_cacheManager.Get(cacheKey, 120, () => true))
                        {
                            BundleFileProcessor.Process(bundleFileName, new List<BundlerMinifier.Bundle> { jsBundle });
                            _cacheManager.Set(cacheKey, false, 120);
                        }
                    }

                    // The CDN form is host + "/bundle/" + uid + ".js", such as
                    // "//cdn.example/bundle/{uid}.js"; the other branch lets urlHelper.Content
                    // resolve "~/bundle/..." against the request's PathBase.
                    if (isCDNEnabled && isCDNJSEnabled)
                    {
                        result.AppendFormat(JS_BUNDLE_SCRIPT_FORMAT_STRING, CDNJSDomainName() + "/bundle/" + uid + ".js", "defer");
                    }
                    else
                    {
                        result.AppendFormat(JS_BUNDLE_SCRIPT_FORMAT_STRING, urlHelper.Content("~/bundle/" + uid + ".js"), "defer");
                    }
                    result.Append(Environment.NewLine);
                }
            }
            #endregion

            // Reference parts follow the bundle tag, each deferred. In the CDN form the path's
            // first character is removed before the host is prepended, as in GenerateScriptss.
            foreach (var part in referenceParts)
            {
                var filePath = part.GetPart();

                if (isCDNEnabled && isCDNJSEnabled)
                {
                    result.AppendFormat(JS_BUNDLE_SCRIPT_FORMAT_STRING, CDNJSDomainName() + filePath.Remove(0, 1), "defer", part.IsAsync() ? "async" : string.Empty);
                }
                else
                {
                    result.AppendFormat(JS_BUNDLE_SCRIPT_FORMAT_STRING, urlHelper.Content(filePath), "defer", part.IsAsync() ? "async" : string.Empty);
                }
                result.Append(Environment.NewLine);
            }

            return result.ToString();
        }

        /// <summary>
        /// Forms a bundle virtual path from virtualPath followed by a URL-safe token built from a
        /// SHA-256 hash of the file list. For files {"~/a.js", "~/b.js"}, the UTF-16 bytes of
        /// "~/a.js, ~/b.js, " are hashed, so both the names and their order change the token. The
        /// finished path is cached under a key made from the joined list.
        /// </summary>
        private string CSSBundleVirtualPath(string virtualPath, string cacheKeyPrefix, string[] files)
        {
            return _cacheManager.Get("cdn.bundle.virtualpath." + string.Join(", ", files), () =>
            {
                if (files == null || files.Length == 0)
                {
                    // An empty list throws instead of returning a path made of the prefix alone.
                    throw new ArgumentException("files");
                }

                string result = string.Empty;
                using (var sha = new SHA256Managed())
                {
                    string resourceName = string.Empty;

                    for (int i = 0; i < files.Length; i++)
                    {
                        string file = files[i];
                        resourceName += file;
                        resourceName += ", ";
                    }

                    // UrlTokenEncode writes base64 with '-' and '_' in place of '+' and '/', and
                    // replaces the padding with a trailing digit, so the token can sit in a URL
                    // path.
                    result = HttpServerUtility.UrlTokenEncode(sha.ComputeHash(System.Text.Encoding.Unicode.GetBytes(resourceName)));
                }

                result = SeoExtensions.GetSeName(result);

                // The caller's virtualPath is the prefix, so "~/Document" plus the token forms the
                // bundle path.
                var str = new StringBuilder(virtualPath);
                str.Append(result);
                return str.ToString();
            });
        }

        /// <summary>
        /// Adds a stylesheet entry at the end of the location's list. A missing debugSrc falls back
        /// to src, so debug mode always has a path. The list is created even when src is empty.
        /// </summary>
        public override void AddCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false)
        {
            if (!_cssFileParts.ContainsKey(location))
                _cssFileParts.Add(location, new List<CssFileEntry>());

            if (string.IsNullOrEmpty(src))
                return;

            if (string.IsNullOrEmpty(debugSrc))
                debugSrc = src;

            var cssEntry = new CssFileEntry();
            cssEntry.SetExcludeFromBundle(excludeFromBundle);
            cssEntry.SetSrc(src);
            cssEntry.SetDebugSrc(debugSrc);
            _cssFileParts[location].Add(cssEntry);
        }

        /// <summary>
        /// Same as AddCssFileParts, but it inserts at the front, so the latest Append is rendered
        /// first.
        /// </summary>
        public override void AppendCssFileParts(ResourceLocation location, string src, string debugSrc, bool excludeFromBundle = false)
        {
            if (!_cssFileParts.ContainsKey(location))
                _cssFileParts.Add(location, new List<CssFileEntry>());

            if (string.IsNullOrEmpty(src))
                return;

            if (string.IsNullOrEmpty(debugSrc))
                debugSrc = src;

            var cssEntry = new CssFileEntry();
            cssEntry.SetExcludeFromBundle(excludeFromBundle);
            cssEntry.SetSrc(src);
            cssEntry.SetDebugSrc(debugSrc);
            _cssFileParts[location].Insert(0, cssEntry);
        }

        /// <summary>
        /// Emits link tags for one location. The whole string is cached under GenerateCSS_ALL_KEY
        /// plus the location, so while that entry lives, later calls return the first result
        /// whatever their urlHelper, bundleFiles argument or newly added entries.
        /// </summary>
        public override string GenerateCssFiles(IUrlHelper urlHelper, ResourceLocation location, bool? bundleFiles = null)
        {
            return _cacheManager.Get(ModelCacheEventConsumer.GenerateCSS_ALL_KEY + "." + location, () =>
            {
                string[] virtualPaths;
                string[] referencePaths;

                if (!_cssFileParts.ContainsKey(location) || _cssFileParts[location] == null)
                    return string.Empty;

                if (!_cssFileParts.Any())
                    return string.Empty;

                // In development each entry's debug source replaces its src.
                var isDebugMode = _hostingEnvironment.IsDevelopment();

                bool isCDNEnabled = cDNPluginSettings.Enable;
                bool isCDNCSSEnabled = cDNPluginSettings.EnableCss;

                // use setting if no value is specified
                if (!bundleFiles.HasValue)
                    bundleFiles = _seoSettings.EnableCssBundling;

                // A request with a non-empty PathBase turns bundling off.
                if (urlHelper.ActionContext.HttpContext.Request.PathBase.HasValue)
                    bundleFiles = false;   //always disable bundling in areas

                // bundleFiles is then set to false in every case, so the bundle block below is
                // skipped and each distinct entry gets its own link tag.
                bundleFiles = false;        //always disable bundling in cdn plugin

                if (bundleFiles.Value)
                {
                    //bundled paths
                    virtualPaths = _cssFileParts[location]
                        .Where(x => !x.IsExcludedFromBundle())
                        .Distinct()
                        .Select(x => !isDebugMode ? x.GetSrc() : x.GetDebugSrc())
                        .ToArray();

                    //paths excluded from bundle
                    referencePaths = _cssFileParts[location]
                        .Where(x => x.IsExcludedFromBundle())
                        .Distinct()
                        .Select(x => !isDebugMode ? x.GetSrc() : x.GetDebugSrc())
                        .ToArray();
                }
                else
                {
                    // With bundling off, referencePaths takes every distinct entry, compared by
                    // src and debug source together.
                    virtualPaths = new string[0];

                    //all paths
                    referencePaths = _cssFileParts[location]
                        .Distinct()
                        .Select(x => !isDebugMode ? x.GetSrc() : x.GetDebugSrc())
                        .ToArray();
                }


                var result = new StringBuilder();

                #region css bundling in bundle directory
                if (bundleFiles.Value)
                {
                    // generate single Bundle file path 
                    if (virtualPaths.Length > 0)
                    {
                        Directory.CreateDirectory(Path.Combine(_hostingEnvironment.WebRootPath, "bundle"));
                        var jsBundle = new BundlerMinifier.Bundle();
                        foreach (var jsFile in virtualPaths)
                        {
                            var filePath = jsFile;
                            filePath = urlHelper.Content(filePath);

                            // A file found under the content root is added by its path without the
                            // leading '/'; otherwise a fixed folder prefix is put in front of it.
                            if (File.Exists(Path.Combine(_hostingEnvironment.ContentRootPath, filePath.Remove(0, 1).Replace('/', '\\'))))
                            {
                                filePath = filePath.Remove(0, 1);
                            }
                            else
                            {
                                filePath = @"\jj\molcdn\" + filePath;
                            }
                            jsBundle.InputFiles.Add(filePath);

                        }
                        var uid = GetBundleFileName(virtualPaths.Select(x => x).ToArray());
                        jsBundle.OutputFileName = string.Concat(@"bundle\", uid, ".css");
                        var bundleFileName = string.Concat(_hostingEnvironment.ContentRootPath, @"\wwwroot\", uid, ".css");
                        jsBundle.FileName = bundleFileName;

                        // limiting builds to every 120 seconds
                        lock (s_lock)
                        {
                            var cacheKey = string.Format("nop.bundling.css.{0}", uid);

                            // Same build throttle as for scripts, under a separate
                            // "nop.bundling.css" key, so script and stylesheet builds do not block
                            // each other's schedule.
                            if (_cacheManager.Get(cacheKey, 120, () => true))
                            {
                                BundleFileProcessor.Process(bundleFileName, new List<BundlerMinifier.Bundle> { jsBundle });
                                _cacheManager.Set(cacheKey, false, 120);
                            }
                        }

                        if (isCDNEnabled && isCDNCSSEnabled)
                        {
                            result.AppendFormat(CSS_REFERENCE_FORMAT_STRING, CDNCSSDomainName() + "/Content/" + uid + ".css", "media=\"all\"");
                        }
                        else
                        {
                            result.AppendFormat(CSS_REFERENCE_FORMAT_STRING, urlHelper.Content("~/Content/" + uid + ".css"), "media=\"all\"");
                        }
                        result.Append(Environment.NewLine);
                    }
                }
                #endregion

                // Each path gets its own link with media="all"; the CDN form drops the first
                // character before the host is prepended, so "~/css/s.css" becomes
                // "//cdn.example/css/s.css".
                foreach (string path in referencePaths)
                {
                    var filePath = path;

                    if (isCDNEnabled && isCDNCSSEnabled)
                    {
                        result.AppendFormat(CSS_REFERENCE_FORMAT_STRING, CDNCSSDomainName() + filePath.Remove(0, 1), "media=\"all\"");
                    }
                    else
                    {
                        result.AppendFormat(CSS_REFERENCE_FORMAT_STRING, urlHelper.Content(filePath), "media=\"all\"");
                    }
                    result.AppendLine();
                }
                return result.ToString();
            });
        }
        #endregion Methods

        #region Nested classes

        /// <summary>
        /// Stylesheet registration holding the normal and debug source and the bundle exclusion
        /// flag. Two entries are equal when both src and debugSrc match, and the hash uses src
        /// only, which equal entries share, so Distinct keeps the first of each equal group.
        /// </summary>
        private sealed class CssFileEntry : IEquatable<CssFileEntry>
        {
            #region Fields

            private bool _excludeFromBundle;

            private string _src;

            private string _debugSrc;

            #endregion Fields

            #region Methods

            public bool IsExcludedFromBundle()
            {
                return _excludeFromBundle;
            }

            public void SetExcludeFromBundle(bool excludeFromBundle)
            {
                _excludeFromBundle = excludeFromBundle;
            }

            public string GetSrc()
            {
                return _src;
            }

            public void SetSrc(string src)
            {
                _src = src;
            }

            public string GetDebugSrc()
            {
                return _debugSrc;
            }

            public void SetDebugSrc(string debugSrc)
            {
                _debugSrc = debugSrc;
            }

            public bool Equals(CssFileEntry other)
            {
                if (other == null)
                    return false;

                // The add methods return before storing a null or empty src and default debugSrc
                // to src, so entries built there give these Equals calls non-null receivers.
                if (this.GetSrc().Equals(other.GetSrc()))
                    return this.GetDebugSrc().Equals(other.GetDebugSrc());

                return false;
            }

            #endregion Methods

            #region Misc

            public override int GetHashCode()
            {
                // A null src hashes to 0, consistent with Equals for entries whose sources match.
                return GetSrc()?.GetHashCode() ?? 0;
            }

            #endregion Misc
        }

        /// <summary>
        /// Script registration holding the path, the bundle exclusion flag and the async flag;
        /// equality and hashing look at the path only.
        /// </summary>
        private sealed class ScriptFileEntry : IEquatable<ScriptFileEntry>
        {
            #region Fields

            private bool _excludeFromBundle;

            private bool _isAsync;

            private string _part;

            #endregion Fields

            #region Methods

            public bool IsExcludedFromBundle()
            {
                return _excludeFromBundle;
            }

            public void SetExcludeFromBundle(bool excludeFromBundle)
            {
                _excludeFromBundle = excludeFromBundle;
            }

            public bool IsAsync()
            {
                return _isAsync;
            }

            public void SetAsync(bool isAsync)
            {
                _isAsync = isAsync;
            }

            public string GetPart()
            {
                return _part;
            }

            public void SetPart(string part)
            {
                _part = part;
            }

            public bool Equals(ScriptFileEntry other)
            {
                // Entries with the same path are equal, so Distinct keeps a path added twice once.
                return other != null && GetPart().Equals(other.GetPart());
            }

            #endregion Methods

            #region Misc

            public override int GetHashCode()
            {
                // Equal paths give equal hashes, matching Equals; a null path hashes to 0.
                return GetPart()?.GetHashCode() ?? 0;
            }

            #endregion Misc
        }
        #endregion Nested classes
    }
}
