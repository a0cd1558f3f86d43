// Stand-in for the nopCommerce host (Nop.Services.Media): the host's own picture service, which
// the plug-in's services extend. Default images are in wwwroot/images, thumbs in
// wwwroot/images/thumbs (in a three-letter subfolder with MultipleThumbDirectories).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Picture GetPictureById(int pictureId);
        Picture InsertPicture(byte[] pictureBinary, string mimeType, string seoFilename);
        byte[] LoadPictureBinary(Picture picture);
        string GetDefaultPictureUrl(int targetSize = 0, PictureType defaultPictureType = PictureType.Entity, string storeLocation = null);
        string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity);
    }

    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        private readonly MediaSettings _mediaSettings;
        private readonly IHostingEnvironment _hostingEnvironment;

        /// <summary>
        /// In this stub the product picture repository, logger, database context, event publisher
        /// and data provider are taken but not kept, unlike nopCommerce's service, which uses them.
        /// </summary>
        public PictureService(IRepository<Picture> pictureRepository,
            IRepository<ProductPicture> productPictureRepository,
            ISettingService settingService, IWebHelper webHelper,
            ILogger logger, IDbContext dbContext, IEventPublisher eventPublisher,
            MediaSettings mediaSettings, IDataProvider dataProvider, IHostingEnvironment hostingEnvironment)
        {
            _pictureRepository = pictureRepository;
            _settingService = settingService;
            _webHelper = webHelper;
            _mediaSettings = mediaSettings;
            _hostingEnvironment = hostingEnvironment;
        }

        protected virtual string GetFileExtensionFromMimeType(string mimeType)
            => mimeType?.Substring(mimeType.LastIndexOf('/') + 1);

        private string ThumbSubfolder(string thumbFileName)
        {
            var name = Path.GetFileNameWithoutExtension(thumbFileName);
            return _mediaSettings.MultipleThumbDirectories && name.Length > 3 ? name.Substring(0, 3) : string.Empty;
        }

        protected virtual string GetThumbLocalPath(string thumbFileName)
        {
            var folder = Path.Combine(_hostingEnvironment.WebRootPath, "images", "thumbs", ThumbSubfolder(thumbFileName));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, thumbFileName);
        }

        protected virtual string GetThumbUrl(string thumbFileName, string storeLocation = null)
        {
            var subfolder = ThumbSubfolder(thumbFileName);
            return (storeLocation ?? _webHelper.GetStoreLocation()) + "images/thumbs/" + (subfolder.Length > 0 ? subfolder + "/" : "") + thumbFileName;
        }

        public virtual string GetPictureLocalPath(string fileName) => Path.Combine(_hostingEnvironment.WebRootPath, "images", fileName);

        protected virtual bool GeneratedThumbExists(string thumbFilePath, string thumbFileName) => File.Exists(thumbFilePath);

        protected virtual void SaveThumb(string thumbFilePath, string thumbFileName, string mimeType, byte[] binary)
            => File.WriteAllBytes(thumbFilePath, binary);

        /// <summary>Deletes the thumbs whose names start with the padded picture id.</summary>
        protected virtual void DeletePictureThumbs(Picture picture)
        {
            var folder = Path.Combine(_hostingEnvironment.WebRootPath, "images", "thumbs");
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, picture.Id.ToString("0000000") + "*.*", SearchOption.AllDirectories))
                    File.Delete(file);
        }

        public virtual Size CalculateDimensions(Size originalSize, int targetSize, ResizeType resizeType = ResizeType.LongestSide, bool ensureSizePositive = true)
        {
            float width = originalSize.Width, height = originalSize.Height;
            bool byWidth = resizeType == ResizeType.Width || (resizeType == ResizeType.LongestSide && width >= height);
            var factor = targetSize / (byWidth ? width : height);
            var size = new Size((int)Math.Round(width * factor), (int)Math.Round(height * factor));
            return ensureSizePositive ? new Size(Math.Max(size.Width, 1), Math.Max(size.Height, 1)) : size;
        }

        public virtual Picture GetPictureById(int pictureId) => _pictureRepository.GetById(pictureId);

        /// <summary>
        /// This stub always returns the binary held on the entity, while nopCommerce reads it from
        /// a file in wwwroot/images when pictures are not stored in the database.
        /// </summary>
        public virtual byte[] LoadPictureBinary(Picture picture) => picture.PictureBinary;

        public virtual Picture InsertPicture(byte[] pictureBinary, string mimeType, string seoFilename)
        {
            var picture = new Picture { PictureBinary = pictureBinary, MimeType = mimeType, SeoFilename = seoFilename, IsNew = true };
            _pictureRepository.Insert(picture);
            return picture;
        }

        /// <summary>
        /// validateBinary is ignored here, whereas nopCommerce first shrinks an image larger than
        /// the maximum size setting.
        /// </summary>
        public virtual Picture UpdatePicture(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
            string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
        {
            var picture = GetPictureById(pictureId);
            if (picture == null)
                return null;
            if (seoFilename != picture.SeoFilename)
                DeletePictureThumbs(picture);
            picture.PictureBinary = pictureBinary;
            picture.MimeType = mimeType;
            picture.SeoFilename = seoFilename;
            picture.AltAttribute = altAttribute;
            picture.TitleAttribute = titleAttribute;
            picture.IsNew = isNew;
            _pictureRepository.Update(picture);
            return picture;
        }

        /// <summary>Writes the thumb once (the source itself at size 0) and links it.</summary>
        private string ThumbUrl(byte[] binary, string thumbFileName, int targetSize, string storeLocation)
        {
            var thumbFilePath = GetThumbLocalPath(thumbFileName);
            if (!GeneratedThumbExists(thumbFilePath, thumbFileName))
            {
                if (targetSize > 0)
                    using (var image = new Bitmap(new MemoryStream(binary)))
                    using (var resized = new Bitmap(image, CalculateDimensions(image.Size, targetSize)))
                    using (var ms = new MemoryStream())
                    {
                        resized.Save(ms, ImageFormat.Jpeg);
                        binary = ms.ToArray();
                    }
                SaveThumb(thumbFilePath, thumbFileName, null, binary);
            }
            return GetThumbUrl(thumbFileName, storeLocation);
        }

        public virtual string GetDefaultPictureUrl(int targetSize = 0, PictureType defaultPictureType = PictureType.Entity, string storeLocation = null)
        {
            var fileName = defaultPictureType == PictureType.Avatar
                ? _settingService.GetSettingByKey("Media.Customer.DefaultAvatarImageName", "default-avatar.jpg")
                : _settingService.GetSettingByKey("Media.DefaultImageName", "default-image.png");
            var filePath = GetPictureLocalPath(fileName);
            if (!File.Exists(filePath))
                return string.Empty;
            if (targetSize == 0)
                return (storeLocation ?? _webHelper.GetStoreLocation()) + "images/" + fileName;
            var thumbFileName = $"{Path.GetFileNameWithoutExtension(fileName)}_{targetSize}{Path.GetExtension(fileName)}";
            return ThumbUrl(File.ReadAllBytes(filePath), thumbFileName, targetSize, storeLocation);
        }

        /// <summary>
        /// This stub never reads IsNew, whereas nopCommerce, on the first URL request for a new
        /// picture, deletes its thumbs and saves it with the flag cleared.
        /// </summary>
        public virtual string GetPictureUrl(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            var binary = picture == null ? null : LoadPictureBinary(picture);
            if (binary == null || binary.Length == 0)
                return showDefaultPicture ? GetDefaultPictureUrl(targetSize, defaultPictureType, storeLocation) : string.Empty;
            var name = picture.Id.ToString("0000000") + (string.IsNullOrEmpty(picture.SeoFilename) ? "" : "_" + picture.SeoFilename);
            return ThumbUrl(binary, $"{name}{(targetSize > 0 ? "_" + targetSize : "")}.{GetFileExtensionFromMimeType(picture.MimeType)}", targetSize, storeLocation);
        }
    }
}
