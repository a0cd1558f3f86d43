/*
 * Serves one HTML store page per request. Index registers CSS and script files with the page head
 * builder and makes sure picture 1 exists. It then writes the head's CSS tags, three picture links
 * and the footer's script tags. The builder is resolved per lifetime scope, so each request starts
 * with an empty file list, and the files must be added before the Generate calls read them.
 */
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Media;
using Nop.Web.Framework.UI;

namespace Example.Controllers
{
    /// <summary>
    /// A store page, as nopCommerce's layout uses the page head builder and the picture service:
    /// prints the tags and picture links they give.
    /// </summary>
    public class HomeController : Controller
    {
        private readonly IPageHeadBuilder _pageHeadBuilder;
        private readonly IPictureService _pictureService;
        private readonly IHostingEnvironment _hostingEnvironment;

        public HomeController(IPageHeadBuilder pageHeadBuilder, IPictureService pictureService, IHostingEnvironment hostingEnvironment)
        {
            _pageHeadBuilder = pageHeadBuilder;
            _pictureService = pictureService;
            _hostingEnvironment = hostingEnvironment;
        }

        public IActionResult Index()
        {
            // In nopCommerce's builder an Append call puts its file ahead of those already added,
            // so reset.css comes out before styles.css, and jquery.js before store.js and cart.js.
            _pageHeadBuilder.AddCssFileParts(ResourceLocation.Head, "~/css/styles.css", null);
            _pageHeadBuilder.AppendCssFileParts(ResourceLocation.Head, "~/css/reset.css", null);
            _pageHeadBuilder.AddScriptParts(ResourceLocation.Footer, "~/js/store.js", null, false, false);
            _pageHeadBuilder.AddScriptParts(ResourceLocation.Footer, "~/js/cart.js", null, false, false);
            _pageHeadBuilder.AppendScriptParts(ResourceLocation.Footer, "~/js/jquery.js", null, false, false);
            // This script is left out of bundling and loaded with async.
            _pageHeadBuilder.AddScriptParts(ResourceLocation.Footer, "~/js/analytics.js", null, true, true);

            // The repository is a process-wide singleton that numbers entities from 1, so the
            // first request inserts the sample file as picture 1 and later requests find it.
            var picture = _pictureService.GetPictureById(1) ?? _pictureService.InsertPicture(
                System.IO.File.ReadAllBytes(Path.Combine(_hostingEnvironment.WebRootPath, "images", "sample.jpg")), "image/jpeg", "sample-shoe");

            var html = new StringBuilder("<!DOCTYPE html><html><head><title>Example store</title>\n");
            html.Append(_pageHeadBuilder.GenerateCssFiles(Url, ResourceLocation.Head));
            html.Append("</head><body><h1>Example store</h1>\n");
            // For picture 1 with type image/jpeg these give 0000001_sample-shoe.jpeg, then
            // 0000001_sample-shoe_100.jpeg with its longer side at 100, then the default image
            // URL, which is empty when that file is missing.
            foreach (var url in new[] { _pictureService.GetPictureUrl(picture), _pictureService.GetPictureUrl(picture, 100), _pictureService.GetDefaultPictureUrl() })
                html.Append($"<p><img src=\"{WebUtility.HtmlEncode(url)}\" /> <a href=\"{WebUtility.HtmlEncode(url)}\">{WebUtility.HtmlEncode(url)}</a></p>\n");
            html.Append(_pageHeadBuilder.GenerateScripts(Url, ResourceLocation.Footer));
            html.Append("</body></html>");
            return Content(html.ToString(), "text/html");
        }
    }
}
