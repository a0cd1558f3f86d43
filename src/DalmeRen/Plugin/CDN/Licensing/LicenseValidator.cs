/*
 * Checks the plugin's license by sending store details to a remote API and caching the answer in
 * process memory. LicenseValidator only holds the values that are sent. Validate fills them from
 * the current store, the web helper and the plugin settings, then joins them with a separator. It
 * encrypts and URL-encodes the result and passes it as a query parameter. The reply is decrypted
 * with the same key and stored under a fixed MemoryCache entry, replacing any earlier one.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNetCore.Http;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Logging;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Services;
using System;
using Nop.Web.Framework.Menu;
using System.Net;
using System.IO;
using System.Web;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.UI;
using System.Security.Cryptography;
using System.Runtime.Caching;

namespace DalmeRen.Plugin.CDN.Licensing
{
#pragma warning disable CS0618 // Type or member is obsolete
    public class LicenseValidator
#pragma warning restore CS0618 // Type or member is obsolete
    {
        public string DomainName { get; set; }
        public string IPAddress { get; set; }
        public string NopVersion { get; set; }
        public string PluginSystemName { get; set; }
        public int ProductID { get; set; }
    }
    public class Validate
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Field initialisers resolve these from the global engine when a Validate is constructed,
        /// so the engine must already be running.
        /// </summary>
        private readonly IWebHelper _webHelper = EngineContext.Current.Resolve<IWebHelper>();
        private readonly CDNPluginSettings _pluginSettings = EngineContext.Current.Resolve<CDNPluginSettings>();
        /// <summary>
        /// MemoryCache.Default is process-wide, so the cached reply is shared by every Validate
        /// instance and outlives each one.
        /// </summary>
        protected ObjectCache ResponseCache => MemoryCache.Default;


        public Validate()
        {
           
        }
        /// <summary>
        /// Encrypts the UTF-8 bytes of input with TripleDES in ECB mode with PKCS7 padding and
        /// returns Base64; the key's UTF-8 bytes must be 16 or 24 long or setting Key throws.
        /// </summary>
        protected string Encrypt(string input, string key)
        {
            byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tripleDES.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
            tripleDES.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Reverses Encrypt, so input must be Base64 produced with the same key and settings,
        /// otherwise FromBase64String or TransformFinalBlock throws.
        /// </summary>
        protected string Decrypt(string input, string key)
        {
            byte[] inputArray = Convert.FromBase64String(input);
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tripleDES.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
            tripleDES.Clear();
            return System.Text.UTF8Encoding.UTF8.GetString(resultArray);
        }
        /// <summary>
        /// The empty catch absorbs every failure, including network, timeout and decryption errors;
        /// one that occurs before the reply is decrypted leaves any earlier cached reply in place.
        /// </summary>
        public void SendDataToApi()
        {
            LicenseValidator objLicense = new LicenseValidator();
            string strSecretKey = string.Empty;
            try
            {
                objLicense.DomainName = EngineContext.Current.Resolve<IStoreContext>().CurrentStore.Url;
                objLicense.IPAddress = _webHelper.GetCurrentIpAddress();
                objLicense.NopVersion = NopVersion.CurrentVersion;
                objLicense.PluginSystemName = "DalmeRen.Plugin.CDN";
                // With no stored license key the secret part stays empty, so the payload still
                // ends with the separator.
                if (!string.IsNullOrEmpty(_pluginSettings.LicenseKey))
                    strSecretKey = Decrypt(_pluginSettings.LicenseKey, "81d6AltK1mEq4uc9");
                string strSerializedData = objLicense.DomainName + "@@@" + objLicense.IPAddress + "@@@" + objLicense.NopVersion + "@@@" + objLicense.PluginSystemName + "@@@" + strSecretKey.ToString();
                // Base64 output can contain +, / and =, which must be URL-encoded to survive as a
                // query string value.
                strSerializedData = HttpUtility.UrlEncode(Encrypt(strSerializedData, "81d6AltK1mEq4uc9"));
                WebRequest request = WebRequest.Create("https://www.zenlavan.com/api/Authenticate?ValidateInputParameter=" + strSerializedData);
                request.Timeout = 50000;// 50 seconds
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string strCompleteResponse;
                    strCompleteResponse = reader.ReadToEnd();
                    strCompleteResponse = Decrypt(strCompleteResponse, "81d6AltK1mEq4uc9");
                    // Remove is needed first because MemoryCache.Add does not replace an existing
                    // entry, so without it the first reply would be kept.
                    ResponseCache.Remove("ZENLAVANLicense", null);
                    // A default policy sets no expiration, so the entry lasts until replaced or
                    // evicted under memory pressure.
                    CacheItemPolicy cachePolicy = new CacheItemPolicy();
                    ResponseCache.Add(new CacheItem("ZENLAVANLicense", strCompleteResponse), cachePolicy);
                }
            }
            catch (Exception)
            { }
        }
    }
}
