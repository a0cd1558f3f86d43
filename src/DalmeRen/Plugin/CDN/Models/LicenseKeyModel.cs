/*
 * Binds the single license key field posted from the license key form.
 */
using Nop.Web.Framework.Mvc.ModelBinding;

namespace DalmeRen.Plugin.CDN.Models
{
    public class LicenseKeyModel
    {

        [NopResourceDisplayName("DalmeRen.Plugin.CDN.Field.LicKey")]
        public string LicKey
        {
            get; set;
        }
    }
}
