/*
 * Serves the admin pages for the CDN plugin settings. The GET Configure action loads the settings
 * for the active store scope into a ConfigureModel and renders the view. The POST Configure action
 * writes the submitted values back, either as shared defaults or as per-store overrides. Both
 * configuration actions depend on a license key held in the injected settings: without one, GET
 * redirects to the license-key page, whose POST saves the key and returns to configuration. After
 * a configuration save, the settings cache and cached bundle contents are cleared so later
 * requests see the new values.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using System;
using System.Runtime.Caching;
using System.Web;
using System.Web.Optimization;
using DalmeRen.Plugin.CDN;
using DalmeRen.Plugin.CDN.Models;

namespace DalmeRen.Plugin.CDN.Controllers
{
    [Area("Admin")]
    public class NopCDNController : BasePluginController
    {
        /// <summary>
        /// Injected settings instance, used only for the license key; the configuration actions
        /// load their own copy per store scope through the setting service instead.
        /// </summary>
        private readonly CDNPluginSettings _cdnPluginSettings;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly ICacheManager _cacheManager;

        public NopCDNController(CDNPluginSettings cdnPluginSettings, IWorkContext workContext, ISettingService settingService, IStoreService storeService,
            ICacheManager cacheManager)
        {
            this._cdnPluginSettings = cdnPluginSettings;
            this._settingService = settingService;
            this._storeService = storeService;
            this._workContext = workContext;
            _cacheManager = cacheManager;
        }
        /// <summary>
        /// MemoryCache.Default is process-wide, so entries read here are shared by every request in
        /// the process, not kept per user or per store.
        /// </summary>
        protected ObjectCache ResponseCache
        {
            get
            {
                return MemoryCache.Default;
            }
        }

        public IActionResult Configure()
        {
            // Checks the injected settings, not the per-scope copy loaded below, so an empty key
            // redirects whichever store scope is active.
            if (string.IsNullOrEmpty(_cdnPluginSettings.LicenseKey))
                return RedirectToRoute("CDNPlugin.LicenseKey");

            // Convert.ToInt32 turns a missing entry (null) into 0, so the view gets 0 when nothing
            // is cached under that key; a non-numeric value would throw instead.
            ViewBag.HasHit = Convert.ToInt32(ResponseCache["BundleMeter"]);
            // Scope 0 is the shared default, which the POST action always saves; a positive value
            // selects one store whose values may override it.
            var storeScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            var cdnPluginSettings = _settingService.LoadSetting<CDNPluginSettings>(storeScope);

            var model = new ConfigureModel();
            model.DomainNames = cdnPluginSettings.DomainNames;
            model.Enable = cdnPluginSettings.Enable;
            model.CDNSSLDisable = cdnPluginSettings.CDNSSLDisable;
            model.EnableImages = cdnPluginSettings.EnableImages;
            model.IsAzureBlobStorageAsAnOrigin = cdnPluginSettings.IsAzureBlobStorageAsAnOrigin;
            model.EnableCss = cdnPluginSettings.EnableCss;
            model.CssDomainNames = cdnPluginSettings.CssDomainNames;
            model.EnableJs = cdnPluginSettings.EnableJs;
            model.JsDomainNames = cdnPluginSettings.JsDomainNames;

            model.ActiveStoreScopeConfiguration = storeScope;
            // Override flags are only looked up for a specific store; at scope 0 they keep the
            // model's defaults.
            if (storeScope > 0)
            {

                // SettingExists tells whether a value is stored for this property under this
                // store, which is what marks it as overriding the shared value.
                model.DomainNames_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.DomainNames, storeScope);
                model.Enable_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.Enable, storeScope);
                model.CDNSSLDisable_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.CDNSSLDisable, storeScope);
                model.EnableImages_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.EnableImages, storeScope);
                model.IsAzureBlobStorageAsAnOrigin_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.IsAzureBlobStorageAsAnOrigin, storeScope);
                model.EnableCss_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.EnableCss, storeScope);
                model.CssDomainNames_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.CssDomainNames, storeScope);
                model.EnableJs_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.EnableJs, storeScope);
                model.JsDomainNames_OverrideForStore = _settingService.SettingExists(cdnPluginSettings, x => x.JsDomainNames, storeScope);

            }


            return View("~/Plugins/DalmeRen.CDN/Views/Admin/NopCDN/Configure.cshtml", model);
        }

        [HttpPost]
        public IActionResult Configure(ConfigureModel model)
        {

            // On invalid input the GET action runs again, so the model it renders is rebuilt from
            // stored settings, not from the submitted one.
            if (!ModelState.IsValid)
                return Configure();
            var storeScope = this.GetActiveStoreScopeConfiguration(_storeService, _workContext);
            // All nine properties are copied from the model, but only those that pass the checks
            // below are actually persisted for this scope.
            var cdnPluginSettings = _settingService.LoadSetting<CDNPluginSettings>(storeScope);
            cdnPluginSettings.DomainNames = model.DomainNames;
            cdnPluginSettings.Enable = model.Enable;
            cdnPluginSettings.CDNSSLDisable = model.CDNSSLDisable;
            cdnPluginSettings.EnableImages = model.EnableImages;
            cdnPluginSettings.IsAzureBlobStorageAsAnOrigin = model.IsAzureBlobStorageAsAnOrigin;
            cdnPluginSettings.EnableCss = model.EnableCss;
            cdnPluginSettings.CssDomainNames = model.CssDomainNames;
            cdnPluginSettings.EnableJs = model.EnableJs;
            cdnPluginSettings.JsDomainNames = model.JsDomainNames;
            

            // Each block below follows the same rule: at scope 0 the value is saved as the shared
            // default; at a store scope it is saved only when its override box is ticked,
            // otherwise the store's own value is deleted so the store falls back to the default.
            // Example: scope 3 with DomainNames_OverrideForStore false deletes store 3's
            // DomainNames.
            if (model.DomainNames_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.DomainNames, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.DomainNames, storeScope);

            if (model.Enable_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.Enable, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.Enable, storeScope);

            if (model.CDNSSLDisable_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.CDNSSLDisable, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.CDNSSLDisable, storeScope);

            if (model.EnableImages_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.EnableImages, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.EnableImages, storeScope);

            // Same save-or-delete rule as above, for the origin flag.
            if (model.IsAzureBlobStorageAsAnOrigin_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.IsAzureBlobStorageAsAnOrigin, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.IsAzureBlobStorageAsAnOrigin, storeScope);

            if (model.EnableCss_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.EnableCss, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.EnableCss, storeScope);

            if (model.CssDomainNames_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.CssDomainNames, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.CssDomainNames, storeScope);

            if (model.EnableJs_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.EnableJs, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.EnableJs, storeScope);

            // The last property; every field shown on the form must have a block like these or its
            // per-store override would never be written.
            if (model.JsDomainNames_OverrideForStore || storeScope == 0)
                _settingService.SaveSetting(cdnPluginSettings, x => x.JsDomainNames, storeScope, true);
            else if (storeScope > 0)
                _settingService.DeleteSetting(cdnPluginSettings, x => x.JsDomainNames, storeScope);


            //now clear settings cache
            _settingService.ClearCache();

            // Drops cached bundle file contents matching this key pattern so bundles are rebuilt
            // under the new CDN settings rather than served from the old cache.
            _cacheManager.RemoveByPattern("Themes.BundleFileContentKey");

            // Redirecting after the post makes the browser load the GET action, which re-reads
            // what was just saved, and a page refresh then does not resubmit the form.
            return RedirectToRoute("CDNPlugin.Configure");
        }

        public IActionResult LicenseKey()
        {
            // Shows the key currently held in the injected settings, empty on first visit.
            LicenseKeyModel licenseKeyModel = new LicenseKeyModel();
            licenseKeyModel.LicKey = this._cdnPluginSettings.LicenseKey;
            return View("~/Plugins/DalmeRen.CDN/Views/Admin/NopCDN/LicenseKey.cshtml", licenseKeyModel);
        }

        [HttpPost]
        [FormValueRequired(new string[] { "save" })]
        public ActionResult LicenseKey(LicenseKeyModel model)
        {
            this._cdnPluginSettings.LicenseKey = model.LicKey;
            // Saved with no store argument, unlike the scoped saves in Configure, and the same
            // instance the GET Configure check reads is updated.
            this._settingService.SaveSetting<CDNPluginSettings>(this._cdnPluginSettings);
            return RedirectToRoute("CDNPlugin.Configure");
        }

        /// <summary>
        /// These actions return plain text through Content rather than a view, so no layout or
        /// model is involved.
        /// </summary>
        public IActionResult DemoOver()
        {
            return Content("Demo has ended. Please request new developer key.");
        }

        public IActionResult AccessDenied()
        {
            return Content("Your store domain name does not match with your license key domain name, please contact service provider.");
        }

        public IActionResult LicenseKeyMissMatch()
        {
            return Content("You are using invalid license key, please contact to service provider.");
        }
    }
}
