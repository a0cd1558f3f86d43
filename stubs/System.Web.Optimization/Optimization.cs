// Stand-in for Microsoft.AspNet.Web.Optimization (not served by the package registry): only the
// members the plug-in calls. Bundles are kept in one process-wide table; "~/" is the site root.
// The default orderer sorts files by path, and files matching the ignore list are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace System.Web.Optimization
{
    public class BundleFile
    {
        public BundleFile(string includedVirtualPath) { IncludedVirtualPath = includedVirtualPath; }
        public string IncludedVirtualPath { get; }
    }

    public class BundleContext
    {
    }

    public interface IBundleOrderer
    {
        IEnumerable<BundleFile> OrderFiles(BundleContext context, IEnumerable<BundleFile> files);
    }

    internal class PathOrderer : IBundleOrderer
    {
        public IEnumerable<BundleFile> OrderFiles(BundleContext context, IEnumerable<BundleFile> files)
            => files.OrderBy(f => f.IncludedVirtualPath, StringComparer.Ordinal);
    }

    public class Bundle
    {
        private readonly List<string> _files = new List<string>();

        /// <summary>
        /// cdnPath is dropped, unlike the library's Bundle, which keeps it as CdnPath.
        /// </summary>
        public Bundle(string virtualPath, string cdnPath = null) { Path = virtualPath; }
        public string Path { get; }
        public IBundleOrderer Orderer { get; set; } = new PathOrderer();
        public bool EnableFileExtensionReplacements { get; set; } = true;

        public Bundle Include(params string[] virtualPaths)
        {
            _files.AddRange(virtualPaths);
            return this;
        }

        public IEnumerable<string> Files => Orderer.OrderFiles(new BundleContext(), _files.Select(f => new BundleFile(f)))
            .Select(f => f.IncludedVirtualPath)
            .Where(f => !BundleTable.Bundles.IgnoreList.Any(suffix => f.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)));
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath, string cdnPath = null) : base(virtualPath, cdnPath) { }
    }

    public class BundleCollection
    {
        private readonly Dictionary<string, Bundle> _bundles = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);

        public List<string> IgnoreList { get; } = new List<string> { ".intellisense.js", "-vsdoc.js", ".debug.js" };

        public void Add(Bundle bundle) { lock (_bundles) _bundles[bundle.Path] = bundle; }

        public Bundle GetBundleFor(string virtualPath)
        {
            lock (_bundles)
                return _bundles.TryGetValue(virtualPath, out var bundle) ? bundle : null;
        }
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
        public static bool EnableOptimizations { get; set; } = true;
    }

    public static class Scripts
    {
        public static IHtmlString Url(string virtualPath) => new HtmlString(Tags.Url(virtualPath));

        public static IHtmlString Render(params string[] paths)
            => new HtmlString(Tags.Render(paths, url => $"<script src=\"{url}\"></script>"));
    }

    public static class Styles
    {
        public static IHtmlString Url(string virtualPath) => new HtmlString(Tags.Url(virtualPath));
    }

    internal static class Tags
    {
        public static string Resolve(string virtualPath) => virtualPath.StartsWith("~") ? virtualPath.Substring(1) : virtualPath;

        /// <summary>A bundle's URL carries a version token made from its files, so it changes when they do.</summary>
        public static string Url(string virtualPath)
        {
            var bundle = BundleTable.Bundles.GetBundleFor(virtualPath);
            if (bundle == null)
                return Resolve(virtualPath);
            using (var sha = SHA256.Create())
            {
                // The token hashes only the joined file paths, not their content, so editing a
                // file leaves the URL unchanged. The library instead hashes the bundle's built
                // response.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", bundle.Files)));
                return Resolve(virtualPath) + "?v=" + HttpServerUtility.UrlTokenEncode(hash);
            }
        }

        /// <summary>One tag a bundle when optimizing, else one tag a file of it.</summary>
        public static string Render(string[] paths, Func<string, string> tag)
        {
            var html = new StringBuilder();
            foreach (var path in paths)
            {
                var bundle = BundleTable.Bundles.GetBundleFor(path);
                if (bundle == null)
                    html.AppendLine(tag(Resolve(path)));
                else if (BundleTable.EnableOptimizations)
                    html.AppendLine(tag(Url(path)));
                else
                    foreach (var file in bundle.Files)
                        html.AppendLine(tag(Resolve(file)));
            }
            return html.ToString();
        }
    }
}
