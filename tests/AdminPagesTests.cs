/*
 * Drives the CDN plug-in's admin pages through an in-process Site with the plug-in installed, then
 * checks the HTTP redirects and what ISettingService holds afterwards. Each test builds its own
 * Site and disposes it. The last two tests also check effects outside the settings: the static
 * cache entry being dropped, the home page's script URL, and which settings are kept per store.
 */
using System.Collections.Generic;
using System.Net;
using DalmeRen.Plugin.CDN;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in's admin pages. No licence key is typed: the Configure page is tried up to its redirect.</summary>
    public class AdminPagesTests
    {
        [Fact]
        public void The_licence_key_page_shows_its_form()
        {
            using (var site = new Site(installed: true))
            {
                var page = site.GetString("/Admin/CDN/LicenseKey");
                Assert.Contains("<input id=\"LicKey\" name=\"LicKey\" type=\"text\"", page);
                Assert.Contains("name=\"save\"", page);
            }
        }

        [Fact]
        public void Saving_an_empty_licence_key_stores_it_and_goes_to_configure()
        {
            using (var site = new Site(installed: true))
            {
                // The arguments are posted as form name/value pairs: LicKey with an empty value,
                // and a field named save standing for the submit button.
                var response = site.Post("/Admin/CDN/LicenseKey", "LicKey", "", "save", "save");
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/Admin/CDN/Configure", response.Headers.Location.OriginalString);
                var settingService = site.Get<ISettingService>();
                // An empty key still counts as saved: the stored value is "", so the store-0 entry
                // exists and LoadSetting reads back "" rather than leaving the property unset.
                Assert.True(settingService.SettingExists(new CDNPluginSettings(), x => x.LicenseKey));
                Assert.Equal("", settingService.LoadSetting<CDNPluginSettings>().LicenseKey);
            }
        }

        [Fact]
        public void Configure_without_a_licence_key_goes_to_the_licence_key_page()
        {
            using (var site = new Site(installed: true))
            {
                var response = site.Client.GetAsync("/Admin/CDN/Configure").Result;
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/Admin/CDN/LicenseKey", response.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void Saving_configure_stores_the_shared_settings_clears_the_static_cache_key_and_the_store_uses_them()
        {
            using (var site = new Site(installed: true))
            {
                var staticCache = site.Get<IStaticCacheManager>();
                // Puts an entry under the key the test expects saving Configure to clear. The
                // entry must be in place before the post for the check at the end to mean
                // anything.
                staticCache.Set("Themes.BundleFileContentKey", "bundle", 60);

                // EnableCss is not posted, the way an unticked checkbox sends nothing, so it is
                // expected to be saved as false.
                var response = site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableJs", "true", "JsDomainNames", "http://js.example.com/");
                Assert.Equal("/Admin/CDN/Configure", response.Headers.Location.OriginalString);
                var settings = site.Get<ISettingService>().LoadSetting<CDNPluginSettings>();
                Assert.True(settings.Enable && settings.EnableJs && !settings.EnableCss);
                Assert.Equal("http://js.example.com/", settings.JsDomainNames);
                // Get with a factory returns the cached "bundle" if the entry survived, and
                // returns "gone" only if saving removed it.
                Assert.Equal("gone", staticCache.Get("Themes.BundleFileContentKey", () => "gone"));
                Assert.Contains("src=\"//js.example.com/js/jquery.js\"", site.GetString("/"));
            }
        }

        [Fact]
        public void With_a_store_scope_a_ticked_override_saves_the_stores_value_and_an_unticked_one_deletes_it()
        {
            // Adds a store with Id 2 under Stores. With two or more stores,
            // GetActiveStoreScopeConfiguration returns the admin's chosen scope instead of 0.
            var secondStore = new Dictionary<string, string> { ["Stores:1:Id"] = "2", ["Stores:1:Url"] = "http://second.example.com/" };
            using (var site = new Site(installed: true, config: secondStore))
            {
                var customer = site.Get<IWorkContext>().CurrentCustomer;
                // The scope is still 0 here, so both domain names are saved as the shared values.
                site.Post("/Admin/CDN/Configure", "DomainNames", "http://shared.example.com/", "CssDomainNames", "http://shared-css.example.com/");
                // Store 2 exists, so from here on the chosen scope is 2 and the posts save per
                // store.
                customer.AdminAreaStoreScopeConfiguration = 2;
                site.Post("/Admin/CDN/Configure", "CssDomainNames", "http://own-css.example.com/", "CssDomainNames_OverrideForStore", "true");
                // CssDomainNames arrives without its override tick. The test expects that to
                // delete store 2's own CSS value from the previous post, while the shared value
                // stays as it was.
                site.Post("/Admin/CDN/Configure", "DomainNames", "http://own.example.com/", "DomainNames_OverrideForStore", "true", "CssDomainNames", "http://ignored.example.com/");

                var settingService = site.Get<ISettingService>();
                Assert.True(settingService.SettingExists(new CDNPluginSettings(), x => x.DomainNames, 2));
                Assert.False(settingService.SettingExists(new CDNPluginSettings(), x => x.CssDomainNames, 2));
                // Store 2 now has no CSS key, so LoadSetting falls back to the shared
                // "0:cdnpluginsettings.cssdomainnames". DomainNames, though, comes from store 2's
                // own key.
                var forStore = settingService.LoadSetting<CDNPluginSettings>(2);
                Assert.Equal("http://own.example.com/", forStore.DomainNames);
                Assert.Equal("http://shared-css.example.com/", forStore.CssDomainNames);
                Assert.Equal("http://shared.example.com/", settingService.LoadSetting<CDNPluginSettings>(0).DomainNames);
            }
        }
    }
}
