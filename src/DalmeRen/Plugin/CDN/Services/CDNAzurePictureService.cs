/*
 * Stores picture thumbnails in an Azure blob container instead of on disk, and builds picture URLs
 * that point either at that container or at a CDN domain. The constructor checks three app-level
 * settings, connects to the storage account, creates the container if needed and makes its blobs
 * publicly readable, keeping the client objects in static fields. The overridden thumb hooks
 * (path, URL, exists, save, delete) route the base class's thumb file handling to blobs named by
 * the thumb file name. GetPictureUrl and GetDefaultPictureUrl work out a thumb name and upload a
 * resized image when no blob has it. They then pick a blob URL or a CDN-domain URL from the plugin
 * settings, with the CDN domain chosen by GetConfiguredCDNWithWWW and cached.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Data;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DalmeRen.Plugin.CDN.Services
{
    public class CDNAzurePictureService : Nop.Services.Media.PictureService
    {
        #region Fields
        private readonly CDNPluginSettings _CDNPluginSettings;
        private readonly IRepository<Nop.Core.Domain.Media.Picture> _pictureRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductPicture> _productPictureRepository;
        private readonly Nop.Services.Configuration.ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        private readonly Nop.Services.Logging.ILogger _logger;
        private readonly IDbContext _dbContext;
        private readonly Nop.Services.Events.IEventPublisher _eventPublisher;
        private readonly MediaSettings _mediaSettings;
        private readonly IStoreContext _storeContext;
        //NopConfig
        private readonly NopConfig _nopConfig;
        private readonly IDataProvider _dataProvider;

        /// <summary>
        /// Shared by every instance in the process, so thumb generation in GetPictureUrl runs one
        /// picture at a time, including its blob uploads.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// These three are static and overwritten by each constructor call, so all instances use
        /// the objects built by the latest one.
        /// </summary>
        private static CloudStorageAccount _cloudStorageAccount = null;
        private static CloudBlobClient _cloudBlobClient = null;
        private static CloudBlobContainer _cloudBlobContainer = null;

        // Hosting
        private readonly IHostingEnvironment _hostingEnvironment;
        // Cache manager
        private readonly ICacheManager _cacheManager;
        #endregion

        #region Ctor

        public CDNAzurePictureService(
            IRepository<Nop.Core.Domain.Media.Picture> pictureRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductPicture> productPictureRepository,
            ISettingService settingService,
            IWebHelper webHelper,
            ILogger logger,
            IDbContext dbContext,
            Nop.Services.Events.IEventPublisher eventPublisher,
            MediaSettings mediaSettings,
            CDNPluginSettings cdnPluginSettings,
            IStoreContext storeContext,
            NopConfig config,
            IDataProvider dataProvider,
            IHostingEnvironment hostingEnvironment,
            ICacheManager cacheManager
            ) : base(pictureRepository, productPictureRepository, settingService, webHelper, logger, dbContext, eventPublisher, mediaSettings, dataProvider, hostingEnvironment)
        {
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
            _settingService = settingService;
            _webHelper = webHelper;
            _logger = logger;
            _dbContext = dbContext;
            _eventPublisher = eventPublisher;
            _mediaSettings = mediaSettings;
            _CDNPluginSettings = cdnPluginSettings;
            _storeContext = storeContext;
            this._nopConfig = config;
            this._dataProvider = dataProvider;
            _cacheManager = cacheManager;

            // All three settings must be non-empty before any storage call is made; a missing one
            // stops construction with an exception.
            if (string.IsNullOrEmpty(_nopConfig.AzureBlobStorageConnectionString))
                throw new Exception("AZURE BLOB STORAGE CONNECTION STRING IS NOT CONFIGURED AT APP LEVEL!");

            if (string.IsNullOrEmpty(_nopConfig.AzureBlobStorageContainerName))
                throw new Exception("AZURE BLOB STORAGE CONTAINER NAME IS NOT CONFIGURED AT APP LEVEL!");

            if (string.IsNullOrEmpty(_nopConfig.AzureBlobStorageEndPoint))
                throw new Exception("AZURE BLOB STORAGE END POINT IS NOT CONFIGURED AT APP LEVEL!");

            // Parse throws on a malformed connection string, so that case fails here rather than
            // at the null check below.
            _cloudStorageAccount = CloudStorageAccount.Parse(_nopConfig.AzureBlobStorageConnectionString);

            if (_cloudStorageAccount == null)
                throw new Exception("UNABLE TO CREATE INSTANCE OF STORAGE ACCOUNT!");

            _cloudBlobClient = _cloudStorageAccount.CreateCloudBlobClient();

            // Blob-level public access lets anyone read a blob by its URL, which the URLs from
            // GetThumbUrl rely on, while the container listing stays private.
            BlobContainerPermissions permissions = new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob };

            _cloudBlobContainer = _cloudBlobClient.GetContainerReference(_nopConfig.AzureBlobStorageContainerName);

            // Both calls go to the storage service on every construction of this service.
            _cloudBlobContainer.CreateIfNotExists();

            _cloudBlobContainer.SetPermissions(permissions);
        }

        /// <summary>
        /// The cache key is fixed and does not depend on the connection's security, so the domain
        /// and scheme picked for the first request are reused by later ones while the entry lasts.
        /// </summary>
        private string GetCurrentCDNDomainName()
        {
            return _cacheManager.Get("currentCDNDomainName", () =>
            {
                return GetConfiguredCDNWithWWW();
            });
        }
        #endregion

        protected override void DeletePictureThumbs(Picture picture)
        {
            // Ids are zero-padded to seven digits, e.g. 42 becomes "0000042". Every thumb name
            // built in GetPictureUrl starts with this, so a prefix listing finds all of that
            // picture's thumbs.
            string searchMask = picture.Id.ToString("0000000");


            // Each listed item is cast to a block blob, the kind SaveThumb uploads.
            foreach (IListBlobItem blob in _cloudBlobContainer.ListBlobs(searchMask, false))
                ((CloudBlockBlob)blob).Delete();
        }

        /// <summary>
        /// Returns a full blob URL, not a file path. Callers pass it on as the path argument, which
        /// GeneratedThumbExists and SaveThumb ignore in favour of the file name.
        /// </summary>
        protected override string GetThumbLocalPath(string thumbFileName)
        {
            // The endpoint is joined directly to the container name, so it must end with a slash.
            // Endpoint "E/", container "c" and name "0000042_300.jpeg" give
            // "E/c/0000042_300.jpeg".
            string thumbPath = this._nopConfig.AzureBlobStorageEndPoint + this._nopConfig.AzureBlobStorageContainerName + "/" + thumbFileName;

            return thumbPath;
        }

        protected override string GetThumbUrl(string thumbFileName, string storeLocation = null)
        {
            // Same result as GetThumbLocalPath; storeLocation is not used.
            return this._nopConfig.AzureBlobStorageEndPoint + this._nopConfig.AzureBlobStorageContainerName + "/" + thumbFileName;
        }

        protected override bool GeneratedThumbExists(string thumbFilePath, string thumbFileName)
        {
            try
            {
                // Any exception, such as a network failure, is treated as "not there", so the
                // caller generates and uploads the thumb again.
                return _cloudBlobContainer.GetBlockBlobReference(thumbFileName).Exists();
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void SaveThumb(string thumbFilePath, string thumbFileName, string mimeType, byte[] binary)
        {
            // Uploads under the thumb file name and replaces any blob of that name; the path and
            // mimeType arguments are not used.
            _cloudBlobContainer.GetBlockBlobReference(thumbFileName).UploadFromByteArray(binary, 0, binary.Length);
        }
        public override string GetDefaultPictureUrl(int targetSize = 0, PictureType defaultPictureType = PictureType.Entity, string storeLocation = null)
        {
            string defaultImageFileName;
            if (defaultPictureType == PictureType.Avatar)
                defaultImageFileName = this._settingService.GetSettingByKey("Media.Customer.DefaultAvatarImageName", "default-avatar.jpg");
            else
                defaultImageFileName = this._settingService.GetSettingByKey("Media.DefaultImageName", "default-image.png");

            // The default image is read from local disk through the base class, while its resized
            // thumbs go to blob storage.
            var filePath = GetPictureLocalPath(defaultImageFileName);

            // Without the default image file there is nothing to resize, so the caller gets an
            // empty string.
            if (!File.Exists(filePath))
                return string.Empty;

            string url;
            string webpath;
            string thumbFileName;

            // Size 0 means the original default image, served from the site's /images/ folder
            // either through the CDN domain or from the store itself; no thumb is made.
            if (targetSize == 0)
            {
                if (_CDNPluginSettings.Enable && _CDNPluginSettings.EnableImages)
                {
                    // The CDN domain has no trailing slash, so one is added here, while the store
                    // location branch below adds none.
                    webpath = GetCurrentCDNDomainName() + "/images/" + defaultImageFileName;
                }
                else
                {
                    webpath = _webHelper.GetStoreLocation(null) + "images/" + defaultImageFileName;
                }

                url = webpath;
                return url;
            }

            //the named mask of thumb
            var extension = Path.GetExtension(filePath);
            // E.g. "default-image.png" at size 300 gives "default-image_300.png".
            var thumbFileNameFilePath = string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(filePath), targetSize, extension);
            // This is the blob URL from GetThumbLocalPath; it only serves as the path argument to
            // the blob hooks.
            thumbFileName = GetThumbLocalPath(thumbFileNameFilePath);

            var thumbFilePath = thumbFileName;

            //resizing required
            if (!GeneratedThumbExists(thumbFilePath, thumbFileNameFilePath))
            {
                using (var source = new Bitmap(filePath))
                {
                    using (var stream = new MemoryStream())
                    {
                        // The size from the base class's CalculateDimensions is passed on, and
                        // ScaleMode.Both lets the resizer enlarge as well as shrink.
                        var newSize = CalculateDimensions(source.Size, targetSize);
                        ImageResizer.ImageBuilder.Current.Build(source, stream, new ImageResizer.ResizeSettings
                        {
                            Width = newSize.Width,
                            Height = newSize.Height,
                            Scale = ImageResizer.ScaleMode.Both,
                            Quality = _mediaSettings.DefaultImageQuality
                        });

                        var pictureBinary = stream.ToArray();
                        SaveThumb(thumbFilePath, thumbFileNameFilePath, string.Empty, pictureBinary);
                    }
                }
            }

            url = string.Empty;
            // The blob URL is used only when all three flags are on. Otherwise the URL points at
            // /images/thumbs/ on the CDN domain, though the thumb was uploaded to the blob
            // container either way.
            if (_CDNPluginSettings.Enable && _CDNPluginSettings.EnableImages && _CDNPluginSettings.IsAzureBlobStorageAsAnOrigin)
            {
                url = GetThumbUrl(thumbFileNameFilePath);
            }
            else
            {
                if (_mediaSettings.MultipleThumbDirectories)
                {
                    //get the first three letters of the file name
                    var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(thumbFileNameFilePath);
                    // Only names longer than three characters get a subfolder, e.g.
                    // "default-image_300" goes under "def". A shorter name leaves the URL empty.
                    if (fileNameWithoutExtension != null && fileNameWithoutExtension.Length > 3)
                    {
                        var subDir = fileNameWithoutExtension.Substring(0, 3);
                        url = GetCurrentCDNDomainName() + "/images/thumbs/" + subDir + "/" + thumbFileNameFilePath;
                    }
                }
                else
                {
                    // If no CDN domain is configured, GetCurrentCDNDomainName gives an empty
                    // string and the URL becomes root-relative, e.g.
                    // "/images/thumbs/default-image_300.png".
                    url = GetCurrentCDNDomainName() + "/images/thumbs/" + thumbFileNameFilePath;
                }
            }
            return url;
        }

        public override string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            string url = string.Empty;
            string thumbFileName = string.Empty;
            string thumbFileNameFilePath = string.Empty;

            byte[] pictureBinary = null;
            if (picture != null)
                pictureBinary = LoadPictureBinary(picture);

            // With no picture or no bytes, the default picture URL is returned if allowed, else an
            // empty string.
            if (picture == null || pictureBinary == null || pictureBinary.Length == 0)
            {
                if (showDefaultPicture)
                    url = GetDefaultPictureUrl(targetSize, defaultPictureType, storeLocation);

                return url;
            }

            // The extension comes from the stored MIME type and is used in every thumb name below.
            var extension = this.GetFileExtensionFromMimeType(picture.MimeType);

            // A new picture's old thumbs are removed by id prefix before it is saved again through
            // UpdatePicture. The picture it returns is used from here on.
            if (picture.IsNew)
            {
                DeletePictureThumbs(picture);

                picture = UpdatePicture(picture.Id, pictureBinary, picture.MimeType, picture.SeoFilename, picture.AltAttribute, picture.TitleAttribute, false, false);
            }

            var seoFileName = picture.SeoFilename;
            var lockObject = s_lock;
            // The lock covers naming, the exists check and the upload, so a second request for the
            // same thumb waits and then finds the blob present instead of building it again.
            lock (lockObject)
            {
                //the named mask of thumb
                if (targetSize == 0)
                {
                    // For id 42, SEO name "red-shirt" and extension "jpeg", this gives
                    // "0000042_red-shirt.jpeg"; without an SEO name it is "0000042.jpeg".
                    if (string.IsNullOrEmpty(seoFileName))
                        thumbFileNameFilePath = string.Format("{0}.{1}", picture.Id.ToString("0000000"), extension);
                    else
                        thumbFileNameFilePath = string.Format("{0}_{1}.{2}", picture.Id.ToString("0000000"), seoFileName, extension);

                    thumbFileName = GetThumbLocalPath(thumbFileNameFilePath);

                    var thumbFilePath = thumbFileName;

                    //generate thumb
                    if (!GeneratedThumbExists(thumbFilePath, thumbFileNameFilePath))
                        SaveThumb(thumbFilePath, thumbFileNameFilePath, string.Empty, LoadPictureBinary(picture));
                }
                else
                {
                    // At size 300 the names become "0000042_300.jpeg" or
                    // "0000042_red-shirt_300.jpeg", so each size has its own blob.
                    if (string.IsNullOrEmpty(seoFileName))
                        thumbFileNameFilePath = string.Format("{0}_{1}.{2}", picture.Id.ToString("0000000"), targetSize, extension);
                    else
                        thumbFileNameFilePath = string.Format("{0}_{1}_{2}.{3}", picture.Id.ToString("0000000"), seoFileName, targetSize, extension);

                    thumbFileName = GetThumbLocalPath(thumbFileNameFilePath);

                    //resizing required
                    if (!GeneratedThumbExists(thumbFileName, thumbFileNameFilePath))
                    {
                        using (var imageOriginal = new MemoryStream(LoadPictureBinary(picture)))
                        {
                            Bitmap sourceBitmap = null;
                            try
                            {
                                var bitmap = new Bitmap(imageOriginal);
                                // Mono's System.Drawing reads the data at first use, so an
                                // unreadable picture throws here.
                                _ = bitmap.Size;
                                sourceBitmap = bitmap;
                            }
                            catch (ArgumentException exc)
                            {
                                // Only ArgumentException is caught, which is what an unreadable
                                // image gives. It is logged with the picture id, and then no thumb
                                // is made.
                                _logger.Error(string.Format("Error generating picture thumb. ID={0}", picture.Id), exc);
                            }

                            // Returns the empty string set at the start; leaving here also
                            // releases the lock.
                            if (sourceBitmap == null)
                                return url;

                            // The using takes over the bitmap so it is disposed once the resized
                            // copy is written.
                            using (sourceBitmap)
                            using (var resultPictureOld = new MemoryStream())
                            {
                                var newSizeOld = CalculateDimensions(sourceBitmap.Size, targetSize);

                                ImageResizer.ImageBuilder.Current.Build(sourceBitmap, resultPictureOld,
                                    new ImageResizer.ResizeSettings
                                    {
                                        Width = newSizeOld.Width,
                                        Height = newSizeOld.Height,
                                        Scale = ImageResizer.ScaleMode.Both,
                                        Quality = _mediaSettings.DefaultImageQuality
                                    });
                                var pictureBinaryOld = resultPictureOld.ToArray();
                                SaveThumb(thumbFileName, thumbFileNameFilePath, string.Empty, pictureBinaryOld);
                            }
                        }

                    }
                }
            }

            url = string.Empty;
            // Same URL choice as in GetDefaultPictureUrl, so changes to one should be made in
            // both. With the subfolder rule, "0000042_300" goes under "000".
            if (_CDNPluginSettings.Enable && _CDNPluginSettings.EnableImages && _CDNPluginSettings.IsAzureBlobStorageAsAnOrigin)
            {
                url = GetThumbUrl(thumbFileNameFilePath);
            }
            else
            {
                if (_mediaSettings.MultipleThumbDirectories)
                {
                    //get the first three letters of the file name
                    var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(thumbFileNameFilePath);
                    if (fileNameWithoutExtension != null && fileNameWithoutExtension.Length > 3)
                    {
                        var subDir = fileNameWithoutExtension.Substring(0, 3);
                        url = GetCurrentCDNDomainName() + "/images/thumbs/" + subDir + "/" + thumbFileNameFilePath;
                    }
                }
                else
                {
                    url = GetCurrentCDNDomainName() + "/images/thumbs/" + thumbFileNameFilePath;
                }
            }
            return url;
        }

        #region Utility
        /// <summary>
        /// Picks one entry at random from the comma-separated DomainNames and keeps only its scheme
        /// choice and authority (host and any non-default port), dropping any path. Each entry must
        /// be an absolute URI, or the Uri constructor throws.
        /// </summary>
        private string GetConfiguredCDNWithWWW()
        {
            var sslEnabled = _storeContext.CurrentStore.SslEnabled;

            bool cDNSSLDisable = _CDNPluginSettings.CDNSSLDisable;
            var storeLocation = string.Empty;

            var isCurrentConnectionSecured = _webHelper.IsCurrentConnectionSecured();
            var random = new Random();
            if (isCurrentConnectionSecured)
            {
                // On a secure page with CDN SSL on, the CDN is reached over https; with CDN SSL
                // off, the store's own location is used instead.
                if (!cDNSSLDisable)
                {
                    var originalDomainNames = _CDNPluginSettings.DomainNames;
                    // As on an insecure connection, no domains configured leaves an empty string.
                    if (string.IsNullOrWhiteSpace(originalDomainNames))
                        return storeLocation;
                    var domainNames = new List<string>();
                    domainNames = originalDomainNames.Split(',').ToList<string>();
                    // Next(Count) gives an index from 0 to Count - 1, so with two entries either
                    // is picked with equal chance.
                    var uriOrginal = new Uri(domainNames.ElementAt(random.Next(domainNames.Count)));
                    storeLocation = "https://" + uriOrginal.Authority;
                }
                else
                {
                    storeLocation = this._webHelper.GetStoreLocation(null);
                }
            }
            else
            {
                // On a plain connection an empty DomainNames leaves an empty string, making the
                // thumb URLs root-relative.
                var originalDomainNames = _CDNPluginSettings.DomainNames;
                var domainNames = new List<string>();
                if (!string.IsNullOrWhiteSpace(originalDomainNames))
                {
                    domainNames = originalDomainNames.Split(',').ToList<string>();
                    var uriOrginal = new Uri(domainNames.ElementAt(random.Next(domainNames.Count)));
                    // With CDN SSL disabled the CDN serves plain links only.
                    storeLocation = (cDNSSLDisable ? "http://" : "https://") + uriOrginal.Authority;
                }
            }

            return storeLocation;
        }

        #endregion
    }
}
