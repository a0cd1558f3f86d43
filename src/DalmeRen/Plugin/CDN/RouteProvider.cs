/*
 * Maps the plugin's five admin pages to actions of one configuration controller in the Admin area.
 * Route names are the area name plus a suffix, and the URLs come from Constants. These names and
 * URLs must therefore not clash with other registered routes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace DalmeRen.Plugin.CDN
{
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="routeBuilder">Route builder</param>
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            routeBuilder.MapAreaRoute(Constants.AreaName + ".Configure", "Admin", Constants.ConfigureUrl,
            new { controller = Constants.ControllerConfigure, action = "Configure" });
            routeBuilder.MapAreaRoute(Constants.AreaName + ".LicenseKey", "Admin", Constants.LicenseUrl,
            new { controller = Constants.ControllerConfigure, action = "LicenseKey" });
            // The Reset URL comes from ResetSettingsURL, whose casing differs from the other Url
            // constants.
            routeBuilder.MapAreaRoute(Constants.AreaName + ".Reset", "Admin", Constants.ResetSettingsURL, new { controller = Constants.ControllerConfigure, action = "Reset" });
            routeBuilder.MapAreaRoute(Constants.AreaName + ".ImagePreview", "Admin", Constants.ImagePreview,
            new { controller = Constants.ControllerConfigure, action = "ImagePreview" });
            // The ImageResizer route calls the action GetResizedImage, whose name differs from the
            // route suffix.
            routeBuilder.MapAreaRoute(Constants.AreaName + ".ImageResizer", "Admin", Constants.ImageResizer, new { controller = Constants.ControllerConfigure, action = "GetResizedImage" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 0;
    }
}
