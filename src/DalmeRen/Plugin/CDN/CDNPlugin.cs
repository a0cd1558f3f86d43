/*
 * Plugs a CDN feature into the nopCommerce host: installing it writes its admin locale strings,
 * uninstalling deletes the same keys, and an admin menu entry and configuration link both lead to
 * Admin/CDN/Configure under the store location. The web helper is injected, while the permission
 * service is taken from the engine container. Menu visibility is decided each time the menu is
 * built, from whether the current customer may manage plugins.
 */
using Nop.Core;
using Nop.Core.Plugins;
using Nop.Services.Localization;
using Nop.Services.Common;
using Nop.Web.Framework.Menu;
using System.Linq;
using Nop.Services.Security;
using Nop.Core.Infrastructure;

namespace DalmeRen.Plugin.CDN
{
    public class CDNPlugin : BasePlugin, IAdminMenuPlugin, IMiscPlugin
    {
        /// <summary>
        /// Resolved from the global engine container in a field initializer, which runs before the
        /// constructor body, so the container must already be built whenever the host creates this
        /// plugin.
        /// </summary>
        private readonly IPermissionService _permissionService = EngineContext.Current.Resolve<IPermissionService>();

        private readonly IWebHelper _webHelper;

        public CDNPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        /// <summary>
        /// The same store location plus route string is built again for the menu entry in
        /// ManageSiteMap, so a route change has to be made in both places.
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + "Admin/CDN/Configure";
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public override void Install()
        {
            //locales
            
            this.AddOrUpdatePluginLocaleResource("Plugins.Cyverex.CDNPlugin", "Amazon CDN");
            // Keys are added or updated, so running Install again overwrites the text instead of
            // failing or duplicating it; every key added here has a matching delete in Uninstall.
            this.AddOrUpdatePluginLocaleResource("Plugins.Cyverex.CDNPlugin.Description", "Amazon CDN");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.1", "Enable Amazon CDN");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.1.Hint", "With CDN enabled the plugin will adjust email and nivo slider path to use the given CDN address.");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.3", "Use Azure Blob Storage for image folder(/Content/images)");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.3.Hint", "Select yes if you are using azure blob storage folder as an origin for all images");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.6", "Enter your Css CDN domain names");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.5", "Enable Amazon CDN Css");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.7", "Enable Amazon CDN JS");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.8", "Domain names");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.27", "License With CDN Css Count Used");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.9", "Enable Amazon CDN SSL");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.10", "CDN SSL disable");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.11", "License Settings");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.11.Hint", "If need to modified the license then please enter you license key here and click save.");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.12", "License key");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.2", "Enable Amazon CDN Image");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.2.Hint", "With CDN image enabled the plugin will adjust image path to use the given CDN address");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN", "Amazon CDN");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.12.Hint", "If need to change the license of plugin then please copy your license key from Amazon CDN and paste here then press one time save and refresh the page.");
            this.AddOrUpdatePluginLocaleResource("Plugins.CDN.17", "License Product Version");

            // The base install runs only after every locale key is in place.
            base.Install();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override void Uninstall()
        {  //locales     
            // Deletes the same 21 keys that Install adds, in a different order; a key added to
            // Install but not listed here stays in the locale tables after uninstall.
            this.DeletePluginLocaleResource("Plugins.CDN");
            this.DeletePluginLocaleResource("Plugins.CDN.6");
            this.DeletePluginLocaleResource("Plugins.CDN.5");
            this.DeletePluginLocaleResource("Plugins.Cyverex.CDNPlugin");
            this.DeletePluginLocaleResource("Plugins.Cyverex.CDNPlugin.Description");
            this.DeletePluginLocaleResource("Plugins.CDN.1");
            this.DeletePluginLocaleResource("Plugins.CDN.1.Hint");
            this.DeletePluginLocaleResource("Plugins.CDN.2");
            this.DeletePluginLocaleResource("Plugins.CDN.2.Hint");
            this.DeletePluginLocaleResource("Plugins.CDN.3");
            this.DeletePluginLocaleResource("Plugins.CDN.3.Hint");
            this.DeletePluginLocaleResource("Plugins.CDN.7");
            this.DeletePluginLocaleResource("Plugins.CDN.8");
            this.DeletePluginLocaleResource("Plugins.CDN.27");
            this.DeletePluginLocaleResource("Plugins.CDN.9");
            this.DeletePluginLocaleResource("Plugins.CDN.10");
            this.DeletePluginLocaleResource("Plugins.CDN.11");
            this.DeletePluginLocaleResource("Plugins.CDN.11.Hint");
            this.DeletePluginLocaleResource("Plugins.CDN.12");
            this.DeletePluginLocaleResource("Plugins.CDN.12.Hint");
            this.DeletePluginLocaleResource("Plugins.CDN.17");

            base.Uninstall();
        }

        /// <summary>
        /// Called with the root of the admin menu; the CDN entry goes under the root child whose
        /// system name is "Plugin", and that group is created when the root has no such child.
        /// </summary>
        public void ManageSiteMap(SiteMapNode bulidmenu)
        {
            var menu = bulidmenu.ChildNodes.FirstOrDefault(x => x.SystemName == "Plugin");
            if (menu == null)
            {
                menu = new SiteMapNode()
                {
                    SystemName = "Plugin",
                    Title = "Plugin",
                    Visible = Authenticate(),
                    IconClass = "fa-info-circle"
                };
                // The lookup after adding finds the node just appended. Its visibility was fixed
                // by Authenticate at creation; a group that already existed keeps whatever
                // visibility it had.
                bulidmenu.ChildNodes.Add(menu);
                menu = bulidmenu.ChildNodes.FirstOrDefault(x => x.SystemName == "Plugin");
            }
             // A new entry is appended on every call, so running this twice on the same tree
             // yields two CDN entries. Its visibility comes from its own Authenticate call.
             var Cdn = new SiteMapNode()
                    {  

                        Title = "Amazon CDN",
                        Url = _webHelper.GetStoreLocation() + "Admin/CDN/Configure",
                        Visible = Authenticate(),
                        IconClass = "far fa-dot-circle",
                        RouteValues = new Microsoft.AspNetCore.Routing.RouteValueDictionary() { { "area", null } },
                    };
            menu.ChildNodes.Add(Cdn);
        }
        /// <summary>
        /// Authenticate the access
        /// </summary>
        public bool Authenticate()
        {
            // The result equals the ManagePlugins check for the current customer; both branches
            // only copy that outcome into the flag.
            bool getresult = false;
            if (_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
            {
                getresult = true;
            }
            else
            {
                getresult = false;
            }
            return getresult;
        }
    }
}
