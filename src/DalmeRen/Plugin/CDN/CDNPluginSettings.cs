/*
 * Holds the plugin's configuration as an ISettings object, whose public properties nopCommerce
 * keeps as stored settings: on/off switches for the CDN, images, CSS, JS and SSL, the domain name
 * strings, and license values.
 */
using Nop.Core.Configuration;

namespace DalmeRen.Plugin.CDN
{
    public class CDNPluginSettings : ISettings
    {
        
        public bool Enable { get; set; }
        public bool EnableImages { get; set; }
        public bool IsAzureBlobStorageAsAnOrigin { get; set; }
        public string DomainNames { get; set; }        
        public bool EnableCss { get; set; }
        public string CssDomainNames { get; set; }        
        public bool EnableJs { get; set; }
        public string JsDomainNames { get; set; }        
        public string LicenseKey { get; set; }        
        public string OtherLicenseSettings { get; set; }
        public bool CDNSSLDisable { get; set; }
    }
}
