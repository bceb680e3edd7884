// Plain stand-in for the CefSharp browser (nothing is rendered): scheme handlers hand the browser a stream.
using System.IO;
using System.Text;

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
        public const string DefaultMimeType = "text/html";

        public Stream Stream { get; set; }

        public string MimeType { get; set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType = DefaultMimeType)
        {
            return new ResourceHandler { Stream = stream, MimeType = mimeType };
        }

        public static ResourceHandler FromString(string text, string mimeType = DefaultMimeType)
        {
            return FromStream(new MemoryStream(Encoding.UTF8.GetBytes(text)), mimeType);
        }
    }
}
