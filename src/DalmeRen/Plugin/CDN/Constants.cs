/*
 * Fixed strings for the plug-in's admin area: an area name, a controller name and five admin URLs,
 * all relative and without a leading slash.
 */
namespace DalmeRen.Plugin.CDN
{
    /// <summary>
    /// Route names and URLs of the plug-in's admin pages.
    /// </summary>
    public static class Constants
    {
        public const string AreaName = "CDNPlugin";
        public const string ControllerConfigure = "NopCDN";
        public const string ConfigureUrl = "Admin/CDN/Configure";
        public const string LicenseUrl = "Admin/CDN/LicenseKey";
        public const string ResetSettingsURL = "Admin/CDN/Reset";
        public const string ImagePreview = "Admin/CDN/ImagePreview";
        public const string ImageResizer = "Admin/CDN/ImageResizer";
    }
}
