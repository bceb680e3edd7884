/*
 * HTTP abstraction with an auth token, a settable timeout, GET, retrying GET, and a POST that
 * takes only a JSON body and no URI.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public interface IHttpClient
    {
        string AuthenticationToken { get; }
        int Timeout { get; set; }

        string Get(string uri);

        string GetWithRetries(string uri, int numberOfRetries);

        string Post(string json);
    }
}
