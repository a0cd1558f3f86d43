/*
 * Builds picture and default-image URLs so that thumbnails are still generated on local disk, but
 * are addressed from a domain picked from the CDN plugin's list when both the plugin and its image
 * option are enabled. GetPictureUrl and GetDefaultPictureUrl work out a thumb file name and create
 * and save the thumb if it does not exist. They then prefix the name with either the CDN base from
 * GetStoreUrl or the base class's thumb URL. GetUrl chooses that base by connection security and
 * falls back to the store's own URLs. Its result is cached under one key, so a single random
 * choice serves every later request while the entry stays cached. Thumb creation for stored
 * pictures runs under a static lock shared by all instances.
 */
using Nop.Core.Data;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Nop.Core.Caching;
using Nop.Core;
using Microsoft.AspNetCore.Hosting;
using ImageResizer;
using Nop.Services.Media;

namespace DalmeRen.Plugin.CDN.Services
{
    /// <summary>
    /// Overrides only the two URL methods; every other picture operation used here, such as thumb
    /// saving, path lookup and GetThumbUrl, is inherited from PictureService.
    /// </summary>
    public class CDNPictureService : PictureService
    {
        #region Fields
        /// <summary>
        /// Own copies of the injected services; the CDN settings, store context and cache manager
        /// are not passed to the base constructor and are used only in this class.
        /// </summary>
        private readonly CDNPluginSettings _cdnPluginSettings;
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly IDbContext _dbContext;
        private readonly IEventPublisher _eventPublisher;
        private readonly MediaSettings _mediaSettings;
        private readonly IStoreContext _storeContext;
        private readonly IDataProvider _dataProvider;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly ICacheManager _cacheManager;
        /// <summary>
        /// Static, so one lock guards thumb generation in GetPictureUrl across every instance of
        /// this service.
        /// </summary>
        private static readonly object _locker = new object();
        #endregion

        #region Ctor
        public CDNPictureService(IRepository<Picture> pictureRepository,
           IRepository<ProductPicture> productPictureRepository,
           ISettingService settingService, IWebHelper webHelper,
           ILogger logger, IDbContext dbContext, IEventPublisher eventPublisher,
           MediaSettings mediaSettings, CDNPluginSettings cdnPluginSettings, IStoreContext storeContext,
           IDataProvider dataProvider, IHostingEnvironment hostingEnvironment, ICacheManager cacheManager) : base(pictureRepository, productPictureRepository, settingService, webHelper, logger, dbContext, eventPublisher, mediaSettings, dataProvider, hostingEnvironment)
        {
            this._pictureRepository = pictureRepository;
            this._productPictureRepository = productPictureRepository;
            this._settingService = settingService;
            this._webHelper = webHelper;
            this._logger = logger;
            this._dbContext = dbContext;
            this._eventPublisher = eventPublisher;
            this._mediaSettings = mediaSettings;
            this._cdnPluginSettings = cdnPluginSettings;
            this._storeContext = storeContext;
            this._dataProvider = dataProvider;
            this._hostingEnvironment = hostingEnvironment;
            this._cacheManager = cacheManager;
        }
        #endregion
        #region Utilities

        /// <summary>
        /// Caches GetUrl's result under the fixed key store.all, so the domain and the
        /// secure-or-plain choice made on the first call are reused by later calls while the entry
        /// stays cached.
        /// </summary>
        private string GetStoreUrl()
        {
            const string STORE_URL = "store.all";

            return _cacheManager.Get(STORE_URL, () => GetUrl());
 
          }
        #endregion

        /// <summary>
        /// Returns an empty string when the configured default image file is missing on disk;
        /// otherwise targetSize 0 addresses the original under images/ and any other size addresses
        /// a resized thumb created on demand.
        /// </summary>
        public override string GetDefaultPictureUrl(int targetSize = 0, PictureType defaultPictureType = PictureType.Entity, string storeLocation = null)
        {

            string defaultImageFileName, imageUrl;

            if (defaultPictureType == PictureType.Avatar)
                defaultImageFileName = _settingService.GetSettingByKey("Media.Customer.DefaultAvatarImageName", "default-avatar.jpg");
            else
                defaultImageFileName = _settingService.GetSettingByKey("Media.DefaultImageName", "default-image.png");

            var filePath = GetPictureLocalPath(defaultImageFileName);
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }


            if (targetSize == 0)
            {
                imageUrl = string.Empty;

                // With the CDN on, the file is served from the chosen domain plus /images/;
                // otherwise it is served from the base store location followed by images/.
                if (_cdnPluginSettings.Enable && _cdnPluginSettings.EnableImages)
                    imageUrl = GetStoreUrl() + "/images/" + defaultImageFileName;
                else
                    imageUrl = _webHelper.GetStoreLocation() + "images/" + defaultImageFileName;

                return imageUrl;
            }
            else
            {
                var fileExtension = Path.GetExtension(filePath);
                // Path.GetExtension keeps the dot, so default-image.png at size 300 gives
                // default-image_300.png.
                var thumbFileName = string.Format("{0}_{1}{2}",
                    Path.GetFileNameWithoutExtension(filePath),
                    targetSize,
                    fileExtension);
                var thumbFilePath = GetThumbLocalPath(thumbFileName);

                // Resizes only when no thumb with this name exists yet; the saved file is reused
                // on later calls.
                if (!GeneratedThumbExists(thumbFilePath, thumbFileName))
                {
                    using (var image = new Bitmap(filePath))
                    using (var ms = new MemoryStream())
                    {
                        var newSize = CalculateDimensions(image.Size, targetSize, ResizeType.LongestSide);
                        ImageBuilder.Current.Build(image, ms,
                            new ResizeSettings
                            {
                                Width = newSize.Width,
                                Height = newSize.Height,
                                Scale = ScaleMode.Both,
                                Quality = _mediaSettings.DefaultImageQuality
                            });
                        var pictureBinary = ms.ToArray();
                        SaveThumb(thumbFilePath, thumbFileName, string.Empty, pictureBinary);
                    }
                }

                imageUrl = string.Empty;
                if (_cdnPluginSettings.Enable && _cdnPluginSettings.EnableImages)
                {
                    // With multiple thumb directories the URL gets a subfolder named after the
                    // first three characters, such as def for default-image_300; a name of three
                    // characters or fewer leaves imageUrl empty.
                    if (_mediaSettings.MultipleThumbDirectories)
                    {
                        //get the first three letters of the file name
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(thumbFileName);
                        if (fileNameWithoutExtension != null && fileNameWithoutExtension.Length > 3)
                        {
                            var multipleThumbDirectoryName = fileNameWithoutExtension.Substring(0, 3);
                            imageUrl = GetStoreUrl() + "/images/thumbs/" + multipleThumbDirectoryName + "/" + thumbFileName;
                        }
                    }
                    else
                    {
                        imageUrl = GetStoreUrl() + "/images/thumbs/" + thumbFileName;
                    }
                }
                else
                {
                    // Without the CDN, the base class's GetThumbUrl builds the address using
                    // storeLocation.
                    imageUrl = GetThumbUrl(thumbFileName, storeLocation);
                }
                return imageUrl;
            }
        }

        /// <summary>
        /// A missing picture or empty binary yields the default picture URL, or an empty string
        /// when showDefaultPicture is false. Otherwise the thumb name is built from the padded Id,
        /// the SEO name, the size and the extension, and the file is created if absent. The URL is
        /// then built the same way as in GetDefaultPictureUrl.
        /// </summary>
        public override string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            string url = "";
            string pictureFileName = default;
            var imageUrl = string.Empty;

            byte[] pictureBinary = null;
            if (picture != null)
                pictureBinary = LoadPictureBinary(picture);
            if (picture == null || pictureBinary == null || pictureBinary.Length == 0)
            {
                if (showDefaultPicture)
                {
                    imageUrl = GetDefaultPictureUrl(targetSize, defaultPictureType, storeLocation);
                }
                return imageUrl;
            }
            var lastPart = GetFileExtensionFromMimeType(picture.MimeType);
            // A picture flagged new has its old thumbs deleted and is saved again through
            // UpdatePicture with both trailing flags false; the returned picture is used from here
            // on, so its SeoFilename feeds the name.
            if (picture.IsNew)
            {
                DeletePictureThumbs(picture);
                picture = UpdatePicture(picture.Id, pictureBinary, picture.MimeType, picture.SeoFilename, picture.AltAttribute, picture.TitleAttribute, false, false);
            }

            // The check-then-save of the thumb runs for one caller at a time, so two requests for
            // the same size do not both generate and write the file; the early return inside still
            // releases the lock.
            lock (_locker)
            { 
            var seoFileName = picture.SeoFilename;
            if (targetSize == 0)
            {
                // The Id is padded to seven digits, so Id 42 with SEO name red-shirt gives
                // 0000042_red-shirt, a dot and lastPart.
                if (string.IsNullOrEmpty(seoFileName))
                    pictureFileName = string.Format("{0}.{1}", picture.Id.ToString("0000000"), lastPart);
                else
                    pictureFileName = string.Format("{0}_{1}.{2}", picture.Id.ToString("0000000"), seoFileName, lastPart);

                url = pictureFileName;

                var localThumbFilePath = GetThumbLocalPath(url);
                // For size 0 the stored bytes are written unchanged as the thumb, so even the
                // original is served from the thumbs location.
                if (!GeneratedThumbExists(localThumbFilePath, url))
                {
                    SaveThumb(localThumbFilePath, url, string.Empty, LoadPictureBinary(picture));
                }
            }
            else
            {
                // With a size, Id 42, SEO name red-shirt and size 300 give 0000042_red-shirt_300
                // followed by a dot and lastPart; the size keeps thumbs of different sizes apart.
                if (string.IsNullOrEmpty(seoFileName))
                    pictureFileName = string.Format("{0}_{1}.{2}", picture.Id.ToString("0000000"), targetSize, lastPart);
                else
                    pictureFileName = string.Format("{0}_{1}_{2}.{3}", picture.Id.ToString("0000000"), seoFileName, targetSize, lastPart);

                url = pictureFileName;

                var thumbFileName = GetThumbLocalPath(url);

                if (!GeneratedThumbExists(thumbFileName, url))
                {

                    // The bytes are loaded again from picture, which may be the instance returned
                    // by UpdatePicture above.
                    using (var stream = new MemoryStream(LoadPictureBinary(picture)))
                    {
                        Bitmap image = null;
                        try
                        {
                            var bitmap = new Bitmap(stream);
                            // Mono's System.Drawing reads the data at first use, so an unreadable
                            // picture throws here.
                            _ = bitmap.Size;
                            image = bitmap;
                        }
                        catch (ArgumentException exc)
                        {
                            _logger.Error(string.Format("Error generating picture thumb. ID={0}", picture.Id), exc);
                        }

                        // An unreadable picture is only logged; the method returns the still-empty
                        // imageUrl and writes no thumb.
                        if (image == null)
                        {
                            return imageUrl;
                        }

                        using (image)
                        using (var ms = new MemoryStream())
                        {
                            var newSize = CalculateDimensions(image.Size, targetSize, ResizeType.LongestSide);
                            // ImageBuilder writes the resized image into ms at the configured
                            // default quality, and those bytes are saved under the thumb path and
                            // name.
                            ImageBuilder.Current.Build(image, ms,
                                new ResizeSettings
                                {
                                    Width = newSize.Width,
                                    Height = newSize.Height,
                                    Scale = ScaleMode.Both,
                                    Quality = _mediaSettings.DefaultImageQuality
                                });
                            var pictureBinaryResized = ms.ToArray();

                            SaveThumb(thumbFileName, url, string.Empty, pictureBinaryResized);
                        }
                    }
                }
            }
             }

            // A null store URL concatenates as an empty string, which gives a host-relative
            // /images/thumbs/ path.
            if (_cdnPluginSettings.Enable && _cdnPluginSettings.EnableImages)
            {
                // Padded Ids make the prefix the first three digits, so Id 42 lands in folder 000;
                // these names always exceed three characters.
                if (_mediaSettings.MultipleThumbDirectories)
                {
                    //get the first three letters of the file name
                    var fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(url);
                    if (fileNameWithoutExtension != null && fileNameWithoutExtension.Length > 3)
                    {
                        var multipleThumbDirectoryName = fileNameWithoutExtension.Substring(0, 3);
                        imageUrl = GetStoreUrl() + "/images/thumbs/" + multipleThumbDirectoryName + "/" + url;
                    }
                }
                else
                {
                    imageUrl = GetStoreUrl() + "/images/thumbs/" + url;
                }
            }
            else
            {
                imageUrl = GetThumbUrl(url, storeLocation);
            }


            return imageUrl;                
            
        }

        /// <summary>
        /// Builds the base URL for CDN links and returns null after logging if anything throws, for
        /// example when CurrentStore is null or an entry is not a valid absolute URI.
        /// </summary>
        private string GetUrl()
        {
            string storesDomain;
            List<string> multipleCDNDomainNames;
            Uri random_domain;
            string storeUrl;

            try
            {
                // Touching CurrentStore makes a null store throw here, and the catch turns that
                // into a null result.
                _ = _storeContext.CurrentStore.SslEnabled;
                var CDNSSLDisable = _cdnPluginSettings.CDNSSLDisable;

                var IsCurrentConnectionSecured = _webHelper.IsCurrentConnectionSecured();
                var random = new Random();

                // On a secure connection the list comes from DomainNames, then the store's
                // SecureUrl, then the base store location; with CDNSSLDisable set, the store
                // location is used directly and no CDN domain is picked.
                if (IsCurrentConnectionSecured)
                {

                    if (!CDNSSLDisable)
                    {
                        storesDomain = _cdnPluginSettings.DomainNames;

                        if (storesDomain == null || storesDomain.Trim().Length == 0)
                        {
                            storesDomain = _storeContext.CurrentStore.SecureUrl;
                        }

                        if (storesDomain == null || storesDomain.Trim().Length == 0)
                        {
                            storesDomain = _webHelper.GetStoreLocation();
                        }

                        multipleCDNDomainNames = new List<string>();
                        multipleCDNDomainNames = storesDomain.Split(',').ToList();

                        // DomainNames is comma-separated and random.Next(Count) picks an index, so
                        // two entries give index 0 or 1; OriginalString keeps the chosen entry's
                        // text as typed.
                        random_domain = new Uri(multipleCDNDomainNames.ElementAt(random.Next(multipleCDNDomainNames.Count)));
                        storeUrl = random_domain.OriginalString;
                    }
                    else
                    {
                        storeUrl = _webHelper.GetStoreLocation();
                    }
                }
                else
                {
                    // On a plain connection the fallback stops at the store's Url; if that is
                    // empty too, Split yields one empty entry, new Uri throws and the result is
                    // null.
                    storesDomain = _cdnPluginSettings.DomainNames;

                    if (storesDomain == null || storesDomain.Trim().Length == 0)
                    {
                        storesDomain = _storeContext.CurrentStore.Url;
                    }


                    multipleCDNDomainNames = new List<string>();
                    multipleCDNDomainNames = storesDomain.Split(',').ToList();

                    random_domain = new Uri(multipleCDNDomainNames.ElementAt(random.Next(multipleCDNDomainNames.Count)));
                    storeUrl = random_domain.OriginalString;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                storeUrl = null;
            }

            return storeUrl;

        }
    }
}
