using System.Web;
using CefSharp;

namespace Dalrotia.SoftwareUpdater.WebUI.Scheme
{
    /// <summary>
    /// Serves the page and its files for custom:// addresses from the files embedded in this
    /// assembly, e.g. custom://WebViews\default.html?lng=en-US gives WebViews/default.html.
    /// </summary>
    public class EmbResSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "custom";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            var path = request.Url.Substring(SchemeName.Length + 3).Split('?', '#')[0];
            var stream = Helper.GetResourceStream(path);
            return stream == null ? null : ResourceHandler.FromStream(stream, MimeMapping.GetMimeMapping(path));
        }
    }
}
