/*
 * Drives the example host through Site to follow the plug-in from start to store page. It installs
 * and uninstalls by posting to the plugin admin, restarts on the same folder, and checks
 * resources, the admin plugin list and menu, the service container, the startup licence check and
 * the rendered store page. Install state lives in App_Data/InstalledPlugins.txt in the site
 * folder, which Site can also pre-write with installed: true. Replaced services show only after a
 * Restart, so tests that need them either restart or start installed.
 */
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Autofac;
using DalmeRen.Plugin.CDN;
using DalmeRen.Plugin.CDN.Licensing;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.UI;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in's life in the example host: start, install, menu, services, store page.</summary>
    public class HostTests
    {
        /// <summary>
        /// Must match the name Site writes into InstalledPlugins.txt and the system name posted to
        /// install and uninstall.
        /// </summary>
        private const string SystemName = "DalmeRen.Plugin.CDN";

        [Fact]
        public void Messages_answer_their_texts()
        {
            using (var site = new Site(installed: true))
            {
                Assert.Equal("Demo has ended. Please request new developer key.", site.GetString("/Admin/NopCDN/DemoOver"));
                Assert.StartsWith("Your store domain name does not match", site.GetString("/Admin/NopCDN/AccessDenied"));
                Assert.StartsWith("You are using invalid license key", site.GetString("/Admin/NopCDN/LicenseKeyMissMatch"));
            }
        }

        [Fact]
        public void Install_adds_texts_and_marks_the_plugin_installed_across_a_restart_and_uninstall_undoes_it()
        {
            var site = new Site();
            // The list the host reads at start to know which plug-ins are installed; the test
            // reads the file itself after each post rather than asking the host.
            var installedList = Path.Combine(site.Root, "App_Data", "InstalledPlugins.txt");
            site.Post("/Admin/Plugin/Install", "systemName", SystemName);
            Assert.Contains(SystemName, File.ReadAllLines(installedList));

            // Restart disposes the running host and starts a new one on the same folder, so the
            // earlier Site must not be used after this, and any in-memory config is not carried
            // over.
            site = site.Restart();
            Assert.Equal("License key", site.Get<ILocalizationService>().GetResource("Plugins.CDN.12"));
            Assert.Contains("<td>Installed</td>", site.GetString("/Admin/Plugin"));

            site.Post("/Admin/Plugin/Uninstall", "systemName", SystemName);
            Assert.DoesNotContain(SystemName, File.ReadAllLines(installedList));
            // GetResource gives back the key itself once the resource is gone, which is how
            // removal shows here.
            Assert.Equal("Plugins.CDN.12", site.Get<ILocalizationService>().GetResource("Plugins.CDN.12"));
            Assert.Contains("<td>Not installed</td>", site.GetString("/Admin/Plugin"));
            // Only the last host needs disposing here, because Restart already disposed the first
            // one.
            site.Dispose();
        }

        [Fact]
        public void The_installed_plugin_links_its_configure_page()
        {
            using (var site = new Site(installed: true))
                Assert.Contains("<a href=\"http://localhost/Admin/CDN/Configure\">Configure</a>", site.GetString("/Admin/Plugin"));
        }

        [Fact]
        public void The_admin_menu_shows_the_entry_to_a_plugin_manager_only()
        {
            using (var site = new Site(installed: true))
            {
                Assert.Contains("<ul id=\"menu\"><li>Plugin<ul><li><a href=\"http://localhost/Admin/CDN/Configure\">Amazon CDN</a>", site.GetString("/Admin/Plugin"));
                // With a bare Customer as the current customer the menu is expected to be empty,
                // so the entry depends on who is asking and not only on the plug-in being
                // installed.
                site.Get<IWorkContext>().CurrentCustomer = new Customer();
                Assert.Contains("<ul id=\"menu\"></ul>", site.GetString("/Admin/Plugin"));
            }
        }

        [Fact]
        public void A_second_menu_call_reuses_the_plugin_group()
        {
            using (var site = new Site(installed: true))
            {
                // Gives the scope a request context for localhost before calling the plug-in
                // directly, outside any HTTP request.
                site.Scope("http://localhost/");
                // Single throws unless exactly one plug-in is referenced, so this also checks that
                // only this plug-in is loaded.
                var plugin = PluginManager.ReferencedPlugins.Single().Instance<CDNPlugin>();
                var root = new SiteMapNode();
                plugin.ManageSiteMap(root);
                plugin.ManageSiteMap(root);
                // Two calls on one root leave one group node holding two entries: the second call
                // finds the existing group and adds to it instead of creating a second group.
                Assert.Equal(2, root.ChildNodes.Single().ChildNodes.Count);
            }
        }

        [Fact]
        public void The_plugin_services_replace_the_hosts_after_the_restart_that_follows_install()
        {
            var site = new Site();
            site.Post("/Admin/Plugin/Install", "systemName", SystemName);
            // Straight after install the host's own implementations are still registered; the
            // container is only rebuilt by the next start.
            Assert.IsType<PictureService>(site.Get<IPictureService>());
            Assert.IsType<PageHeadBuilder>(site.Get<IPageHeadBuilder>());

            site = site.Restart();
            Assert.IsType<DalmeRen.Plugin.CDN.Services.CDNPictureService>(site.Get<IPictureService>());
            Assert.IsType<CDNPageHeadBuilder>(site.Get<IPageHeadBuilder>());
            site.Dispose();
        }

        [Fact]
        public void The_registrar_registers_nothing_while_the_plugin_is_not_installed()
        {
            using (new Site())
            {
                var builder = new ContainerBuilder();
                // A fresh builder holds only what the registrar adds, so IsRegistered answers for
                // its registrations alone; the host started around it does not have the plug-in
                // installed.
                new DependencyRegistrar().Register(builder, new AppDomainTypeFinder(), new NopConfig());
                var container = builder.Build();
                Assert.False(container.IsRegistered<IPictureService>());
                Assert.False(container.IsRegistered<IPageHeadBuilder>());
            }
        }

        [Fact]
        public void The_licence_request_fails_here_and_is_caught_and_no_answer_is_kept()
        {
            using (new Site(installed: true))
            {
                // In the test host the licence request fails, and Execute is expected to catch
                // that, since any exception would fail the test.
                new ValidateStartUp().Execute();
                // MemoryCache.Default is process-wide, which is one reason the tests don't run in
                // parallel: an answer cached by another test would show up here.
                Assert.Null(MemoryCache.Default.Get("ZENLAVANLicense"));
            }
        }

        [Fact]
        public void The_store_page_serves_what_its_tags_and_picture_links_point_at()
        {
            using (var site = Site.Configured("Enable", "true", "EnableImages", "true", "DomainNames", "http://localhost",
                "EnableCss", "true", "CssDomainNames", "http://localhost", "EnableJs", "true", "JsDomainNames", "http://localhost"))
            {
                var page = site.GetString("/");
                // Collects each distinct src and href value; with images, CSS and JS all on
                // localhost, the store page is expected to hold nine.
                var links = Regex.Matches(page, "(?:src|href)=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
                Assert.Equal(9, links.Count);
                // GetByteArrayAsync throws on an error status, so each link must both resolve in
                // the test host and return a body.
                foreach (var link in links)
                    Assert.NotEmpty(site.Client.GetByteArrayAsync(link).Result);
            }
        }
    }
}
