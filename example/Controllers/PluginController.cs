/*
 * Renders the admin plug-in page and handles its install and uninstall posts. Index first lets
 * each installed plug-in that implements IAdminMenuPlugin add nodes to one root node and writes
 * the visible tree as nested lists. It then lists all plug-ins, installed or not, each with a form
 * that posts its system name to Install or Uninstall. Those actions look the plug-in up among all
 * plug-ins, call it and redirect to Index, which builds the page again from the changed state.
 */
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Plugins;
using Nop.Web.Framework.Menu;

namespace Example.Controllers
{
    /// <summary>
    /// The admin's plug-in list (install, uninstall, configure link) and the admin menu built from
    /// every installed admin-menu plug-in.
    /// </summary>
    [Area("Admin")]
    public class PluginController : Controller
    {
        private readonly IPluginFinder _pluginFinder;

        public PluginController(IPluginFinder pluginFinder)
        {
            _pluginFinder = pluginFinder;
        }

        public IActionResult Index()
        {
            var menu = new SiteMapNode { SystemName = "Home", Title = "Admin", Visible = true };
            // Instance needs the type to implement IPlugin, and each call creates a new plug-in
            // object, so state kept in a plug-in's fields does not carry over to the next call.
            foreach (var descriptor in _pluginFinder.GetPluginDescriptors().Where(d => typeof(IAdminMenuPlugin).IsAssignableFrom(d.PluginType)))
                descriptor.Instance<IAdminMenuPlugin>().ManageSiteMap(menu);

            var html = new StringBuilder("<!DOCTYPE html><html><head><title>Plugins</title></head><body>\n<ul id=\"menu\">");
            AppendMenu(html, menu);
            html.Append("</ul>\n<h1>Plugins</h1>\n<p>A change of the installed plug-ins takes effect on the store's services after a restart.</p>\n<table>\n");
            foreach (var descriptor in _pluginFinder.GetPluginDescriptors(LoadPluginsMode.All))
            {
                var action = descriptor.Installed ? "Uninstall" : "Install";
                // Only installed plug-ins are instantiated here; a null URL leaves the cell empty.
                var configure = descriptor.Installed ? descriptor.Instance<IPlugin>().GetConfigurationPageUrl() : null;
                html.Append($"<tr><td>{WebUtility.HtmlEncode(descriptor.FriendlyName)}</td><td>{descriptor.Version}</td>")
                    .Append($"<td>{(descriptor.Installed ? "Installed" : "Not installed")}</td>")
                    .Append(configure == null ? "<td></td>" : $"<td><a href=\"{configure}\">Configure</a></td>")
                    .Append($"<td><form method=\"post\" action=\"/Admin/Plugin/{action}\"><input type=\"hidden\" name=\"systemName\" value=\"{descriptor.SystemName}\" /><button type=\"submit\">{action}</button></form></td></tr>\n");
            }
            html.Append("</table></body></html>");
            return Content(html.ToString(), "text/html");
        }

        private static void AppendMenu(StringBuilder html, SiteMapNode node)
        {
            // A hidden node is skipped together with its whole subtree. Each shown node gets an
            // inner list, which is empty for a leaf. Its title is HTML-encoded, while its Url is
            // written as given.
            foreach (var child in node.ChildNodes.Where(n => n.Visible))
            {
                html.Append("<li>").Append(child.Url == null ? WebUtility.HtmlEncode(child.Title) : $"<a href=\"{child.Url}\">{WebUtility.HtmlEncode(child.Title)}</a>").Append("<ul>");
                AppendMenu(html, child);
                html.Append("</ul></li>");
            }
        }

        [HttpPost]
        public IActionResult Install(string systemName)
        {
            // BasePlugin's Install rewrites App_Data/InstalledPlugins.txt and sets the
            // descriptor's flag, so the redirected Index shows the change at once.
            _pluginFinder.GetPluginDescriptorBySystemName(systemName, LoadPluginsMode.All).Instance<IPlugin>().Install();
            return RedirectToAction("Index");
        }

        [HttpPost]
        public IActionResult Uninstall(string systemName)
        {
            _pluginFinder.GetPluginDescriptorBySystemName(systemName, LoadPluginsMode.All).Instance<IPlugin>().Uninstall();
            return RedirectToAction("Index");
        }
    }
}
