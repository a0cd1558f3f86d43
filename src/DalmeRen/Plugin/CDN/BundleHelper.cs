/*
 * Builds script and stylesheet tags for optimization bundles, putting a CDN prefix in front of the
 * bundle URL that Scripts.Url or Styles.Url returns.
 */
using System.Web.Optimization;
using System.Web;
namespace DalmeRen.Plugin.CDN
{
    public class BundleHelper
    {
        public static IHtmlString RenderScript(string bundlePath, string cdnPath)
        {
            // The prefix and the bundle URL are joined with no separator, so only one of them
            // should supply the slash between them.
            string scriptPath = cdnPath + Scripts.Url(bundlePath);
            return new HtmlString($"<script type=\"text/javascript\" src=\"{scriptPath}\"></script>");
        }

        public static IHtmlString RenderStyle(string bundlePath, string cdnPath)
        {
            string stylePath = cdnPath + Styles.Url(bundlePath);
            return new HtmlString($"<link rel=\"stylesheet\" href=\"{stylePath}\">");
        }
    }
}
