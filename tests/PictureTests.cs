/*
 * Exercises the plug-in's picture service: thumbs written under wwwroot/images/thumbs of the site
 * copy and served from there, and names built from the seven-digit padded picture id, the SEO name
 * and the size. It also covers optional three-character subfolders, unreadable and missing
 * pictures, the default picture, and link domains per connection. The Azure tests point the
 * service at the storage emulator, give each run its own container and inspect it directly with
 * the storage client. Settings come from Site.Configured and later Configure posts; a fresh site
 * has no pictures yet, so the first one inserted gets id 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using DalmeRen.Plugin.CDN.Services;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Nop.Core.Data;
using Nop.Core.Domain.Media;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Media;
using Xunit;

namespace Tests
{
    /// <summary>Picture links on the CDN: thumbs on disk, and in Azure blob storage (Azurite on 127.0.0.1:10000).</summary>
    public class PictureTests
    {
        /// <summary>
        /// CDN and images on with localhost as the domain, so picture links are absolute yet the
        /// test client can still fetch them.
        /// </summary>
        private static readonly string[] ImagesOn = { "Enable", "true", "EnableImages", "true", "DomainNames", "http://localhost" };

        private static byte[] Sample(Site site) => File.ReadAllBytes(Path.Combine(site.Root, "wwwroot", "images", "sample.jpg"));

        private static string Thumb(Site site, string name) => Path.Combine(site.Root, "wwwroot", "images", "thumbs", name);

        [Fact]
        public void Picture_links_fetch_the_thumbs_written_once_and_a_new_picture_loses_its_old_thumbs()
        {
            using (var site = Site.Configured(ImagesOn))
            {
                var pictures = site.Get<IPictureService>();
                // First picture in a fresh site, hence id 1 and the 0000001 prefix below.
                var picture = pictures.InsertPicture(Sample(site), "image/jpeg", "shoe");
                // The thumbs folder may not exist yet in the copy; GetDirectoryName of any name
                // inside it gives the folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Thumb(site, "x")));
                // A thumb under the same id but with another name, which the first link for a new
                // picture is expected to delete.
                File.WriteAllText(Thumb(site, "0000001_old_100.jpeg"), "stale");

                // Without a size the link names the full-size thumb as id_seoname; it ends in
                // .jpeg even though the sample is .jpg.
                Assert.Equal("http://localhost/images/thumbs/0000001_shoe.jpeg", pictures.GetPictureUrl(picture));
                Assert.False(File.Exists(Thumb(site, "0000001_old_100.jpeg")));
                // The first link also clears IsNew, and saves it, so the repository read shows the
                // change.
                Assert.False(site.Get<IRepository<Picture>>().GetById(1).IsNew);
                // The full-size thumb holds the sample's bytes unchanged.
                Assert.Equal(Sample(site), File.ReadAllBytes(Thumb(site, "0000001_shoe.jpeg")));

                // A size adds _100 to the name.
                var url = pictures.GetPictureUrl(picture, 100);
                Assert.Equal("http://localhost/images/thumbs/0000001_shoe_100.jpeg", url);
                // An unchanged write time after a second call shows that an existing thumb is not
                // written again.
                var written = File.GetLastWriteTimeUtc(Thumb(site, "0000001_shoe_100.jpeg"));
                pictures.GetPictureUrl(picture, 100);
                Assert.Equal(written, File.GetLastWriteTimeUtc(Thumb(site, "0000001_shoe_100.jpeg")));

                var fetched = site.Client.GetByteArrayAsync(url).Result;
                Assert.Equal(File.ReadAllBytes(Thumb(site, "0000001_shoe_100.jpeg")), fetched);
                using (var image = Image.FromStream(new MemoryStream(fetched)))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                    // Resized so the longer side is 100, whatever the sample's proportions.
                    Assert.Equal(100, Math.Max(image.Width, image.Height));
                }
            }
        }

        [Fact]
        public void Thumb_links_and_files_go_in_three_letter_folders_when_set()
        {
            using (var site = Site.Configured(ImagesOn))
            {
                // With MultipleThumbDirectories on, thumbs go into a subfolder, here 000, the
                // first three characters of 0000001.
                site.Get<ISettingService>().SaveSetting(new MediaSettings { MultipleThumbDirectories = true });
                var pictures = site.Get<IPictureService>();
                // No SEO name, so the file name holds just the id and the size.
                var picture = pictures.InsertPicture(Sample(site), "image/jpeg", null);
                var url = pictures.GetPictureUrl(picture, 100);
                Assert.Equal("http://localhost/images/thumbs/000/0000001_100.jpeg", url);
                Assert.Equal(File.ReadAllBytes(Thumb(site, Path.Combine("000", "0000001_100.jpeg"))), site.Client.GetByteArrayAsync(url).Result);
                Assert.Equal("http://localhost/images/thumbs/000/0000001.jpeg", pictures.GetPictureUrl(picture));
                Assert.True(File.Exists(Thumb(site, Path.Combine("000", "0000001.jpeg"))));
            }
        }

        [Fact]
        public void An_unreadable_picture_is_logged_and_a_missing_one_gives_the_default_link_or_nothing()
        {
            using (var site = Site.Configured(ImagesOn))
            {
                var pictures = site.Get<IPictureService>();
                // Three bytes that aren't an image: thumb generation fails, the link is empty and
                // the failure is logged with the id.
                var broken = pictures.InsertPicture(new byte[] { 1, 2, 3 }, "image/jpeg", "broken");
                Assert.Equal("", pictures.GetPictureUrl(broken, 100));
                Assert.Contains("Error generating picture thumb. ID=1", ((Logger)site.Get<ILogger>()).Entries);

                // A null picture gives the default picture's link, or nothing when the third
                // argument turns the default off.
                Assert.Equal("http://localhost/images/default-image.png", pictures.GetPictureUrl(null));
                Assert.Equal("", pictures.GetPictureUrl(null, 0, false));
            }
        }

        [Fact]
        public void The_default_picture_is_linked_resized_by_type_and_absent_without_its_file()
        {
            using (var site = Site.Configured(ImagesOn))
            {
                var pictures = site.Get<IPictureService>();
                var images = Path.Combine(site.Root, "wwwroot", "images");
                Assert.Equal("http://localhost/images/default-image.png", pictures.GetDefaultPictureUrl());
                // A size gives a resized copy of the default in thumbs with _50 added, and the
                // test host serves it.
                Assert.Equal("http://localhost/images/thumbs/default-image_50.png", pictures.GetDefaultPictureUrl(50));
                Assert.NotEmpty(site.Client.GetByteArrayAsync("http://localhost/images/thumbs/default-image_50.png").Result);

                // The avatar default is looked up under its own file name, so that file is copied
                // in before asking.
                File.Copy(Path.Combine(images, "sample.jpg"), Path.Combine(images, "default-avatar.jpg"));
                Assert.Equal("http://localhost/images/default-avatar.jpg", pictures.GetDefaultPictureUrl(0, PictureType.Avatar));
                // Once its file is gone, the default link is empty.
                File.Delete(Path.Combine(images, "default-image.png"));
                Assert.Equal("", pictures.GetDefaultPictureUrl());
            }
        }

        [Fact]
        public void Image_domains_follow_the_connection_and_a_malformed_one_is_logged()
        {
            using (var site = Site.Configured("Enable", "true", "EnableImages", "true", "DomainNames", "http://img.example.com/"))
            {
                var picture = site.Get<IPictureService>().InsertPicture(Sample(site), "image/jpeg", "shoe");
                // On a secure request the image domain keeps its http scheme, unlike script links,
                // and is put in front of the path as configured.
                Assert.Equal("http://img.example.com//images/thumbs/0000001_shoe.jpeg", site.Get<IPictureService>("https://localhost/").GetPictureUrl(picture));
                // CDNSSLDisable true moves secure requests to the store location under https.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableImages", "true", "CDNSSLDisable", "true", "DomainNames", "http://img.example.com/");
                Assert.Equal("https://localhost//images/thumbs/0000001_shoe.jpeg", site.Get<IPictureService>("https://localhost/").GetPictureUrl(picture));
                // A domain without a scheme is malformed, so the link is root-relative and an
                // entry is logged.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableImages", "true", "DomainNames", "img.example.com");
                Assert.Equal("/images/thumbs/0000001_shoe.jpeg", site.Get<IPictureService>("http://localhost/").GetPictureUrl(picture));
                Assert.NotEmpty(((Logger)site.Get<ILogger>()).Entries);
            }
        }

        /// <summary>
        /// UseDevelopmentStorage targets the local storage emulator, and the end point is the base
        /// that blob links are built on.
        /// </summary>
        private static Dictionary<string, string> Azure(string container) => new Dictionary<string, string>
        {
            ["Nop:AzureBlobStorageConnectionString"] = "UseDevelopmentStorage=true",
            ["Nop:AzureBlobStorageContainerName"] = container,
            ["Nop:AzureBlobStorageEndPoint"] = "http://127.0.0.1:10000/devstoreaccount1/",
        };

        [Fact]
        public void Azure_thumbs_are_uploaded_once_to_a_public_container_and_a_new_pictures_old_blobs_are_deleted()
        {
            // A fresh container per run keeps blobs from other runs out; the N format gives 32
            // lowercase hex digits, which fit a container name.
            var name = "thumbs" + Guid.NewGuid().ToString("N");
            // A client-side handle on the same container, used to check blobs without going
            // through the service.
            var container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(name);
            using (var site = Site.Configured(Azure(name), "Enable", "true", "EnableImages", "true", "IsAzureBlobStorageAsAnOrigin", "true", "DomainNames", "http://img.example.com/"))
            {
                var pictures = site.Get<IPictureService>();
                Assert.IsType<CDNAzurePictureService>(pictures);
                // Resolving the service is expected to have created the container with blob-level
                // public read access, so plain downloads work.
                Assert.Equal(BlobContainerPublicAccessType.Blob, container.GetPermissions().PublicAccess);
                // Planted after the container exists, under the id the next picture will get.
                var stale = container.GetBlockBlobReference("0000001_old_100.jpeg");
                stale.UploadText("stale");

                var picture = pictures.InsertPicture(Sample(site), "image/jpeg", "shoe");
                var url = pictures.GetPictureUrl(picture, 100);
                // The link is the end point, then the container name, then the thumb name, with no
                // thumbs folder.
                Assert.Equal($"http://127.0.0.1:10000/devstoreaccount1/{name}/0000001_shoe_100.jpeg", url);
                Assert.False(stale.Exists());
                var blob = container.GetBlockBlobReference("0000001_shoe_100.jpeg");
                blob.FetchAttributes();
                // The download's length equals the stored blob's, so the link is publicly
                // readable.
                Assert.Equal(blob.Properties.Length, new WebClient().DownloadData(url).Length);
                Assert.NotEmpty(new WebClient().DownloadData(pictures.GetDefaultPictureUrl(50)));
                // An unchanged ETag after a second call shows that the thumb is not uploaded
                // again.
                var etag = blob.Properties.ETag;
                pictures.GetPictureUrl(picture, 100);
                blob.FetchAttributes();
                Assert.Equal(etag, blob.Properties.ETag);

                // Leaving IsAzureBlobStorageAsAnOrigin out of the post moves links to the CDN
                // domain under /images/thumbs; the service is resolved again to pick up the new
                // settings.
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableImages", "true", "DomainNames", "http://img.example.com/");
                pictures = site.Get<IPictureService>();
                // With no request context these links come out with https.
                Assert.Equal("https://img.example.com/images/thumbs/0000001_shoe_100.jpeg", pictures.GetPictureUrl(picture, 100));
                Assert.Equal("https://img.example.com/images/default-image.png", pictures.GetDefaultPictureUrl());
                site.Post("/Admin/CDN/Configure", "Enable", "true", "EnableImages", "true", "CDNSSLDisable", "true", "DomainNames", "http://img.example.com/");
                // With CDNSSLDisable true, a plain http request gets the domain over http.
                Assert.Equal("http://img.example.com/images/thumbs/0000001_shoe_100.jpeg", site.Get<IPictureService>("http://localhost/").GetPictureUrl(picture, 100));
                site.Post("/Admin/CDN/Configure", "Enable", "false");
                // With Enable false, links are root-relative even on a secure request.
                Assert.Equal("/images/thumbs/0000001_shoe_100.jpeg", site.Get<IPictureService>("https://localhost/").GetPictureUrl(picture, 100));
            }
        }

        [Fact]
        public void The_azure_service_refuses_to_start_without_its_container_name()
        {
            // Empty container name with the other Azure keys set.
            var config = Azure("");
            using (var site = new Site(installed: true, config: config))
            {
                // Resolving the service throws; the message may sit on an inner exception, which
                // ToString includes.
                var error = Assert.ThrowsAny<Exception>(() => site.Get<IPictureService>());
                Assert.Contains("AZURE BLOB STORAGE CONTAINER NAME IS NOT CONFIGURED AT APP LEVEL!", error.ToString());
            }
        }
    }
}
