/*
 * Checks how the plug-in's page-head builder writes script and stylesheet tags in several cases:
 * on a configured CDN domain, root-relative when that is switched off, bundled, picked among
 * several domains, and on secure requests. Each test starts an installed site with settings posted
 * to the Configure page, then posts the form again to change them; a flag left out of a later
 * post, such as EnableJs, ends up off. Store pages are read as HTML and their tag sources pulled
 * out by Sources. Builder gives direct access to the builder with a made-up request for tests that
 * add parts by hand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Optimization;
using DalmeRen.Plugin.CDN;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Seo;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Web.Framework.UI;
using Xunit;

namespace Tests
{
    /// <summary>Scripts and stylesheets on the CDN domains, with the settings saved through Configure.</summary>
    public class PageHeadTests
    {
        /// <summary>
        /// Pulls every value of the given attribute out of the HTML, dropping any under /images/ so
        /// picture links don't count; a script tag with src /js/a.js yields /js/a.js.
        /// </summary>
        private static string[] Sources(string page, string attribute = "src")
            => Regex.Matches(page, attribute + "=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Where(s => !s.Contains("/images/")).ToArray();

        private static string[] SecureSources(Site site)
        {
            // A second client whose base address is https, so the store page is requested as a
            // secure connection while site.Client stays on http.
            var client = site.Server.CreateClient();
            client.BaseAddress = new System.Uri("https://localhost/");
            return Sources(client.GetStringAsync("/").Result);
        }

        private static (CDNPageHeadBuilder, IUrlHelper) Builder(Site site, string url = "http://localhost/")
        {
            // Each call opens a new scope with a request context for the given scheme and host,
            // set before the builder is resolved from that scope.
            var services = site.Scope(url);
            var context = services.GetService<IHttpContextAccessor>().HttpContext;
            // The cast holds only on an installed site, where the plug-in's builder has replaced
            // the host's; the UrlHelper works over the same request context with empty route data.
            return ((CDNPageHeadBuilder)services.GetService<IPageHeadBuilder>(), new UrlHelper(new ActionContext(context, new RouteData(), new ActionDescriptor())));
        }

        [Fact]
        public void Scripts_not_bundled_get_a_tag_each_on_the_js_domain_or_locally()
        {
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true", "JsDomainNames", "http://js.example.com:8080/"))
            {
                // The configured domain loses its scheme and keeps host and port, so each script
                // becomes a protocol-relative link such as //host:8080/js/jquery.js, one tag per
                // file in the order shown.
                Assert.Equal(new[] { "//js.example.com:8080/js/jquery.js", "//js.example.com:8080/js/store.js", "//js.example.com:8080/js/cart.js", "//js.example.com:8080/js/analytics.js" }, Sources(site.GetString("/")));
                // This post leaves EnableJs out, which turns JS off while the domain stays set, so
                // the same scripts fall back to root-relative paths.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "JsDomainNames", "http://js.example.com:8080/");
                Assert.Equal(new[] { "/js/jquery.js", "/js/store.js", "/js/cart.js", "/js/analytics.js" }, Sources(site.GetString("/")));
            }
        }

        [Fact]
        public void Bundled_scripts_come_from_one_file_holding_them_in_order_with_the_excluded_one_after()
        {
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true", "JsDomainNames", "http://js.example.com/"))
            {
                // Switches on the host's own script bundling through SeoSettings, saved straight
                // to the setting service without a post.
                site.Get<ISettingService>().SaveSetting(new SeoSettings { EnableJsBundling = true });
                var sources = Sources(site.GetString("/"));
                // Three scripts are merged into one bundle file and analytics.js stays outside it,
                // which gives two tags.
                Assert.Equal(2, sources.Length);
                Assert.Matches("^//js.example.com/bundle/[0-9a-f]+.js$", sources[0]);
                Assert.Equal("//js.example.com/js/analytics.js", sources[1]);

                // Strips the domain prefix so the bundle is fetched from the test host itself.
                var bundle = site.GetString(sources[0].Substring("//js.example.com".Length));
                var positions = new[] { "jquery.js", "store.js", "cart.js" }.Select(name => bundle.IndexOf("/* " + name)).ToArray();
                Assert.True(positions[0] >= 0 && positions[0] < positions[1] && positions[1] < positions[2], bundle);
                Assert.DoesNotContain("analytics", bundle);

                // With Enable false the bundle link is root-relative even though EnableJs is set,
                // so Enable gates the other switches.
                site.Post("/Admin/CDN/Configure", "Enable", "false", "EnableJs", "true");
                Assert.StartsWith("/bundle/", Sources(site.GetString("/"))[0]);
            }
        }

        [Fact]
        public void Stylesheets_get_a_link_each_on_the_css_domain_or_locally()
        {
            using (var site = Site.Configured("Enable", "true", "EnableCss", "true", "CssDomainNames", "http://css.example.com/"))
            {
                // Only the .css values are kept, since href also covers other links on the page.
                Assert.Equal(new[] { "//css.example.com/css/reset.css", "//css.example.com/css/styles.css" }, Sources(site.GetString("/"), "href").Where(s => s.EndsWith(".css")));
                // EnableCss is false while the domain stays set, so stylesheets go back to
                // root-relative paths.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableCss", "false", "CssDomainNames", "http://css.example.com/");
                Assert.Equal(new[] { "/css/reset.css", "/css/styles.css" }, Sources(site.GetString("/"), "href").Where(s => s.EndsWith(".css")));

                var (builder, url) = Builder(site);
                // Parts are added by hand for two locations; each GenerateCssFiles call is
                // expected to render only its own location's file, with ~ resolved to the site
                // root.
                builder.AddCssFileParts(ResourceLocation.Head, "~/css/styles.css", null);
                builder.AddCssFileParts(ResourceLocation.Footer, "~/css/print.css", null);
                Assert.Equal(new[] { "/css/styles.css" }, Sources(builder.GenerateCssFiles(url, ResourceLocation.Head), "href"));
                Assert.Equal(new[] { "/css/print.css" }, Sources(builder.GenerateCssFiles(url, ResourceLocation.Footer), "href"));
            }
        }

        [Fact]
        public void The_js_domain_is_picked_at_random_from_the_list()
        {
            // Two domains given as one comma-separated list.
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true", "JsDomainNames", "http://a.example.com/,http://b.example.com/"))
            {
                var seen = new HashSet<string>();
                // Up to 200 page loads, stopping once both domains are seen; if each load picks
                // evenly between the two, the chance that all 200 agree is 0.5 to the power 199.
                for (var i = 0; i < 200 && seen.Count < 2; i++)
                    seen.Add(Sources(site.GetString("/"))[0]);
                // Sorted so the check doesn't depend on which domain turned up first.
                Assert.Equal(new[] { "//a.example.com/js/jquery.js", "//b.example.com/js/jquery.js" }, seen.OrderBy(s => s));
            }
        }

        [Fact]
        public void On_a_secure_request_the_domain_falls_back_to_the_secure_url_then_the_store_location_or_the_store_location_with_cdn_ssl_off()
        {
            // Config key that gives the first store its secure URL, layered over appsettings.json.
            var secureUrl = new Dictionary<string, string> { ["Stores:0:SecureUrl"] = "https://secure.example.com/" };
            using (var site = Site.Configured(secureUrl, "Enable", "true", "EnableJs", "true", "JsDomainNames", "http://js.example.com/"))
            {
                // With a JS domain set, a secure request still uses it as a protocol-relative
                // link.
                Assert.Equal("//js.example.com/js/jquery.js", SecureSources(site)[0]);
                // Posting without JsDomainNames makes a secure request fall back to the host of
                // the store's secure URL.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableJs", "true");
                Assert.Equal("//secure.example.com/js/jquery.js", SecureSources(site)[0]);
                // CDNSSLDisable true keeps the CDN off for secure requests even with a domain set,
                // so links start with the store location under https.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableJs", "true", "CDNSSLDisable", "true", "JsDomainNames", "http://js.example.com/");
                Assert.Equal("https://localhost//js/jquery.js", SecureSources(site)[0]);
            }
            // A second site with neither a secure URL nor a domain, so the secure request falls
            // back to the store location's host.
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true"))
            {
                Assert.Equal("//localhost/js/jquery.js", SecureSources(site)[0]);
            }
        }

        [Fact]
        public void A_malformed_domain_is_logged_and_links_stay_root_relative()
        {
            // A domain with no scheme counts as malformed.
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true", "JsDomainNames", "js.example.com"))
            {
                Assert.Equal("/js/jquery.js", Sources(site.GetString("/"))[0]);
                // The host's ILogger is the Logger with an Entries list, read here to see that the
                // bad domain was logged.
                Assert.NotEmpty(((Logger)site.Get<ILogger>()).Entries);
            }
        }

        [Fact]
        public void Appended_parts_come_first_in_reverse_empty_parts_are_ignored_and_a_part_added_twice_renders_once()
        {
            // Configured with no form posts an empty Configure, so the CDN is off and paths stay
            // root-relative.
            using (var site = Site.Configured())
            {
                var (builder, url) = Builder(site);
                // Trace: add a, append b, append c, add an empty part, then add a again. Appended
                // parts go in front with the last appended first, giving c then b. The empty part
                // is skipped and the second a is dropped, so the result is c, b, a.
                builder.AddScriptParts(ResourceLocation.Footer, "~/js/a.js", null, false, false);
                builder.AppendScriptParts(ResourceLocation.Footer, "~/js/b.js", null, false, false);
                builder.AppendScriptParts(ResourceLocation.Footer, "~/js/c.js", null, false, false);
                builder.AddScriptParts(ResourceLocation.Footer, "", null, false, false);
                builder.AddScriptParts(ResourceLocation.Footer, "~/js/a.js", null, false, false);
                Assert.Equal(new[] { "/js/c.js", "/js/b.js", "/js/a.js" }, Sources(builder.GenerateScripts(url, ResourceLocation.Footer, false)));
                // With bundling off, GenerateScriptss is expected to give the same tags as
                // GenerateScripts.
                Assert.Equal(new[] { "/js/c.js", "/js/b.js", "/js/a.js" }, Sources(builder.GenerateScriptss(url, ResourceLocation.Footer, false)));
            }
        }

        [Fact]
        public void The_optimization_bundle_is_registered_once_with_its_files_in_order()
        {
            // The files are not in alphabetical order, so the bundle's file list shows that the
            // order of adding is kept.
            var files = new[] { "~/js/store.js", "~/js/cart.js", "~/js/jquery.js" };
            using (var site = Site.Configured("Enable", "true", "EnableJs", "true", "JsDomainNames", "http://js.example.com/"))
            {
                string[] tags = new string[2];
                // Two separate builders with the same parts must give identical tags, so the
                // second run reuses the same bundle path.
                for (var i = 0; i < 2; i++)
                {
                    var (builder, url) = Builder(site);
                    foreach (var file in files)
                        builder.AddScriptParts(ResourceLocation.Footer, file, null, false, false);
                    tags[i] = builder.GenerateScriptss(url, ResourceLocation.Footer, true);
                }
                Assert.Equal(tags[0], tags[1]);
                // Takes the bundle path between the domain and the ?v= query and prefixes ~, the
                // form BundleTable uses to look bundles up.
                var path = "~" + Regex.Match(tags[0], "src=\"//js.example.com(/Document[^?\"]+)\\?v=").Groups[1].Value;
                // BundleTable.Bundles is static, so bundles registered here outlive the site and
                // stay visible to later tests.
                Assert.Equal(files, BundleTable.Bundles.GetBundleFor(path).Files);

                var (both, bothUrl) = Builder(site);
                both.AddScriptParts(ResourceLocation.Head, "~/js/jquery.js", null, false, false);
                both.AddScriptParts(ResourceLocation.Footer, "~/js/cart.js", null, false, false);
                // The head is generated first, so the footer call has to leave out the head's
                // jquery.js and the footer bundle holds only cart.js.
                both.GenerateScriptss(bothUrl, ResourceLocation.Head, true);
                var footer = Regex.Match(both.GenerateScriptss(bothUrl, ResourceLocation.Footer, true), "src=\"//js.example.com(/Document[^?\"]+)").Groups[1].Value;
                Assert.Equal(new[] { "~/js/cart.js" }, BundleTable.Bundles.GetBundleFor("~" + footer).Files);

                // With the CDN off, the builder's bundled output must match what Scripts.Render
                // writes for the same bundle path; both are trimmed at the ends before comparing.
                site.Post("/Admin/CDN/Configure", "Enable", "false");
                var (local, localUrl) = Builder(site);
                foreach (var file in files)
                    local.AddScriptParts(ResourceLocation.Footer, file, null, false, false);
                Assert.Equal(Scripts.Render(path).ToString().Trim(), local.GenerateScriptss(localUrl, ResourceLocation.Footer, true).Trim());
            }
        }
    }
}
