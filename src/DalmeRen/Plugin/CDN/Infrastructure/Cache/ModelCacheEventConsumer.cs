/*
 * Defines string constants under one shared prefix. Each key names a cached CDN domain or
 * generated CSS/JS entry, and one names a bundle virtual path. The last constant is exactly that
 * common prefix, so a match on it covers every other key declared here.
 */
using Nop.Core.Caching;
using Nop.Services.Events;

namespace DalmeRen.Plugin.CDN.Infrastructure.Cache
{
    /// <summary>
    /// Model cache event consumer (used for caching of presentation layer models)
    /// </summary>
    public class ModelCacheEventConsumer
    {
        //Add for getting domain.
        public const string GETDOMAIN_ALL_KEY = "DalmeRen.Plugin.CDN.Image.Domain.all";
        /// <summary>
        /// Keys for the CSS, JS and Azure image domains follow the same "Domain.all" pattern as the
        /// image key above.
        /// </summary>
        public const string GETDOMAINCSS_ALL_KEY = "DalmeRen.Plugin.CDN.Css.Domain.all";
        public const string GETDOMAINJS_ALL_KEY = "DalmeRen.Plugin.CDN.Js.Domain.all";
        public const string GETDOMAINAzure_ALL_KEY = "DalmeRen.Plugin.CDN.AzureImage.Domain.all";

        public const string GenerateCSS_ALL_KEY = "DalmeRen.Plugin.CDN.Css.Generate.all";
        public const string GenerateJS_ALL_KEY = "DalmeRen.Plugin.CDN.Js.Generate.all";
        /// <summary>
        /// Unlike the other keys, this one ends in ".key" rather than ".all", but it still starts
        /// with the shared prefix.
        /// </summary>
        public const string GetBundleVirtualPath_KEY = "DalmeRen.Plugin.CDN.GetBundleVirtualPath.key";


        public const string DALMEREN_PLUGIN_CDN_PATTREN_KEY = "DalmeRen.Plugin.CDN";
    }
}
