// Plain stand-in for the CefSharp browser (nothing is rendered): scheme handlers hand the browser a stream.
using System.IO;

namespace CefSharp
{
    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IResourceHandler
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public class Request : IRequest
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// The only handler the stand-in browser reads: the page is the text of Stream.
    /// </summary>
    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; set; }

        public string MimeType { get; set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType)
        {
            return new ResourceHandler { Stream = stream, MimeType = mimeType };
        }
    }
}
