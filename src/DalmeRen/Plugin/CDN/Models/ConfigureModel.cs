/*
 * Carries the plugin's configuration form values between the admin page and its controller.
 * Following the nopCommerce multi-store convention, each setting has a paired _OverrideForStore
 * flag. Used with ActiveStoreScopeConfiguration, that flag marks whether the value is saved for
 * one store rather than shared by all stores. Labels come from the localized resource keys in the
 * NopResourceDisplayName attributes.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace DalmeRen.Plugin.CDN.Models
{
    public class ConfigureModel
    {
        /// <summary>
        /// Identifier of the store scope the form is edited for; in nopCommerce zero means the
        /// all-stores scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration
        {
            get; set;
        }

        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.Enable")]
        public bool Enable
        {
            get; set;
        }
        public bool Enable_OverrideForStore
        {
            get; set;
        }



        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.EnableImages")]
        public bool EnableImages
        {
            get; set;
        }
        public bool EnableImages_OverrideForStore
        {
            get; set;
        }


        /// <summary>
        /// This setting is independent of the Azure connection string that the dependency registrar
        /// checks to choose the picture service.
        /// </summary>
        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.IsAzureBlobStorageAsAnOrigin")]
        public bool IsAzureBlobStorageAsAnOrigin
        {
            get; set;
        }
        public bool IsAzureBlobStorageAsAnOrigin_OverrideForStore
        {
            get; set;
        }


        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.DomainNames")]
        public string DomainNames
        {
            get; set;
        }
        public bool DomainNames_OverrideForStore
        {
            get; set;
        }

        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.EnableCss")]
        public bool EnableCss
        {
            get; set;
        }
        public bool EnableCss_OverrideForStore
        {
            get; set;
        }

        /// <summary>
        /// The property name differs from its resource key DisableSsl; the label comes from the
        /// key, while form binding uses the property name.
        /// </summary>
        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.DisableSsl")]
        public bool CDNSSLDisable
        {
            get; set;
        }
        public bool CDNSSLDisable_OverrideForStore
        {
            get; set;
        }


        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.CssDomainNames")]
        public string CssDomainNames
        {
            get; set;
        }
        public bool CssDomainNames_OverrideForStore
        {
            get; set;
        }


        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.EnableJs")]
        public bool EnableJs
        {
            get; set;
        }
        public bool EnableJs_OverrideForStore
        {
            get; set;
        }


        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.JsDomainNames")]
        public string JsDomainNames
        {
            get; set;
        }
        public bool JsDomainNames_OverrideForStore
        {
            get; set;
        }
    }
}
