using System;
using System.IO;
using System.Net;
using System.Threading;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    /// <summary>
    /// Thin wrapper over HttpWebRequest for the license service. Failures are logged and turned
    /// into null results instead of exceptions.
    /// </summary>
    public class HttpClient : IHttpClient
    {
        private readonly string accessToken;
        /// <summary>
        /// Set by Get on any exception and never reset, so it stays true for the rest of this
        /// instance's life.
        /// </summary>
        private bool errorOccured = false;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Value is in milliseconds, so 60000 gives a 60 second request timeout.
        /// </summary>
        public int Timeout { get; set; } = 60000;
        /// <summary>
        /// Built once per instance from the kernel32 file version. For example, version 10.0 gives
        /// "Windows NT 10.0".
        /// </summary>
        public string UserAgentString { get; set; } = string.Format("Mozilla/5.0 (Windows NT {0}) Phantom/1.6.1", OsVersion);

        public HttpClient(Uri url)
        {
            this.Url = url;
        }

        public HttpClient(Uri url, string accessToken)
        {
            this.Url = url;
            this.accessToken = accessToken;
        }

        public HttpClient()
        {
            // Empty constructor
        }

        public Uri Url { get; set; }

        public string AuthenticationToken
        {
            get
            {
                return this.accessToken;
            }
        }

        public bool ErrorOccured {
            get
            {
                return this.errorOccured;
            }
        }

        /// <summary>
        /// Returns the major.minor file version of kernel32.dll, or "0.0" when the file is absent.
        /// </summary>
        private static string OsVersion
        {
            get
            {
                var kernelPath = Path.Combine(Environment.SystemDirectory, "kernel32.dll");
                if (!File.Exists(kernelPath))
                {
                    return "0.0";
                }
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(kernelPath);
                return $"{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}";
            }
        }

        /// <summary>
        /// Returns the body only when it does not contain the substring "status". Any body
        /// containing it is logged and gives null, including a success body that merely has a field
        /// of that name.
        /// </summary>
        public string Get(string uri)
        {
            string connectionLog = String.Empty;
            if (!String.IsNullOrWhiteSpace(uri))
            {
                Log.Debug("HttpClient request:" + uri);
            }

            try
            {
                var request = WebRequest.Create(this.ConstructRequestUri(uri));
                this.InitializeRequest(request as HttpWebRequest);
                using (var streamReader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();

                    // check if the response contained a json response holding an error code
                    if (result.Contains("status"))
                    {
                        this.LogResult(result);
                    }
                    else
                    {
                        return result;
                    }
                }
            }
            catch (WebException webException)
            {
                this.errorOccured = true;
                // Response is null for timeouts and name resolution failures, so only the message
                // can be logged.
                if (webException.Response != null)
                {
                    using (var errorResponse = webException.Response.GetResponseStream())
                    {
                        if (errorResponse != null)
                        {
                            using (StreamReader reader = new StreamReader(errorResponse))
                            {
                                connectionLog = reader.ReadToEnd();
                                Log.Error("WebException during License GetRequest: " + webException.Message + System.Environment.NewLine + connectionLog);
                            }
                        }
                    }
                }
                else
                {
                    connectionLog = webException.Message;
                    Log.Error("WebException during License GetRequest: " + connectionLog);
                }
            }
            catch (Exception e)
            {
                this.errorOccured = true;
                connectionLog = e.Message;
                Log.Error("Exception during License GetRequest: " + connectionLog);
            }

            // null means one of two things: an exception occurred, or the body held "status".
            return null;
        }

        /// <summary>
        /// fetch the response, retry if no response or no valid response
        /// there may be more retries then numberOfRetries, if the request is successful but the result does not contain
        /// any storageUrl information or the provisioning data is corrupt
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="numberOfRetries"></param>
        /// <returns></returns>
        public string GetWithRetries(string uri, int numberOfRetries)
        {
            // A numberOfRetries of zero or less makes no request and returns an empty string.
            for (int i = 0; i < numberOfRetries; i++)
            {
                string response;
                try
                {
                    response = this.Get(uri);
                }
                catch (WebException ex)
                {
                    Log.Debug($"[HttpClient.GetWithRetries] Got {ex}, trying to reconnect #{i}");
                    if (i == numberOfRetries - 1)
                    {
                        throw;
                    }
                    // Waits one second between attempts.
                    Thread.Sleep(1 * 1000);
                    continue;
                }

                // The first result Get returns is passed back unchanged, null included; no further
                // attempt is made.
                return response;
            }

            return string.Empty;
        }

        /// <summary>
        /// Posts JSON to Url itself. There is no relative-path form here, unlike Get.
        /// </summary>
        public string Post(string json)
        {
            var connectionLog = string.Empty;
            try
            {
                // Url must be set; a null Url throws inside the try and yields null.
                var request = WebRequest.Create(this.Url) as HttpWebRequest;
                this.InitializeRequest(request);

                request.ContentType = "application/json";
                request.Method = "POST";

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                string result;

                using (var reader = new StreamReader((request.GetResponse() as HttpWebResponse).GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }

                // Same rule as Get: a body containing "status" is treated as an error and gives
                // null.
                if (!result.Contains("status"))
                {
                    Log.Debug("Streamresult: " + result);
                    return result;
                }
            }
            catch (WebException webException)
            {
                // The null-conditional covers exceptions that carry no response, such as timeouts.
                using (var errorResponse = webException.Response?.GetResponseStream())
                {
                    if (errorResponse != null)
                    {
                        using (var reader = new StreamReader(errorResponse))
                        {
                            connectionLog = reader.ReadToEnd();
                            Log.Error("WebException during License PostRequest: " + connectionLog);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                connectionLog = e.Message;
                Log.Error("Exception during License PostRequest: " + connectionLog);
            }

            return null;
        }

        /// <summary>
        /// Each check is a substring test, so one body can match several codes, for example "404"
        /// inside an id. The full body is always logged as an error at the end.
        /// </summary>
        private void LogResult(string result)
        {
            if (result.Contains("status") && result.Contains("400"))
            {
                Log.Debug("HttpClient response: Bad request");
                /*
            3.4.1.1.  400 Bad Request
            The server cannot or will not process the request due to something
            that is perceived to be a client error (e.g., malformed request
            syntax, invalid request message framing, or deceptive request
            routing).
            */
            }

            if (result.Contains("status") && result.Contains("401"))
            {
                Log.Debug("HttpClient response: Unauthorized");
                /*
                3.1.3.1.  401 Unauthorized
                 The request has not been applied because it lacks valid
                authentication credentials for the target resource.  The server
                generating a 401 response MUST send a WWW-Authenticate header
                field (Section 4.1) containing at least one challenge applicable
                to the target resource.  If the request included authentication
                credentials, then the 401 response indicates that adequate
                authentication has been applied but that the supplied credentials
                do not include access rights for this resource.
                */
            }

            if (result.Contains("status") && result.Contains("403"))
            {
                Log.Debug("HttpClient response: Forbidden");
                /*
                3.1.3.3.  403 Forbidden
                The server understood the request but refuses to authorize it.  A
                server that wishes to make public why the request has been
                forbidden can describe that reason in the response payload (if
                any).
                */
            }
            if (result.Contains("status") && result.Contains("404"))
            {
                Log.Debug("HttpClient response: Not Found");
                /*
                3.1.3.4.  404 Not Found
                The server has not found anything matching the target URI.  No
                indication is given of whether the condition is temporary or
                permanent.  The 410 (Gone) status code SHOULD be used if the
                server knows, through some internal configurable mechanism, that
                an old resource is permanently unavailable and has no forwarding
                address.  This status code is commonly used when the server does
                not wish to reveal exactly why the request has been refused or
                when no other response is applicable.
                */
            }
            if (result.Contains("status") && result.Contains("905"))
            {
                Log.Debug("HttpClient response: Device (from relationship) not found");
                /* error code https://{{DomainName}}/v4/errors
                {
                    "status":"905",
                    "title":"Device not found",
                    "detail":"The device could not be found!"
                }*/
            }

            if (result.Contains("status") && result.Contains("907"))
            {
                Log.Debug("HttpClient response: App in relationship does not exist");
                /* error code https://{{DomainName}}/v4/errors
                {
                    "errors": [{
                        "code": "907",
                        "detail": "App not found!",
                        "links": {
                            "about": "<Backend server docs>/errors#907"
                        },
                        "meta": {
                            "debug": "null"
                        },
                        "source": {},
                        "status": "404",
                        "title": "App not found"
                    }]
                }*/
            }

            Log.Error("HttpClient response:" + result);
        }

        /// <summary>
        /// A relative uri is resolved against Url, and an empty uri means Url itself. With no Url
        /// set, uri must be absolute, otherwise the Uri constructor throws and Get returns null.
        /// </summary>
        private Uri ConstructRequestUri(string uri)
        {
            if (this.Url != null)
            {
                return string.IsNullOrEmpty(uri) ? this.Url : new Uri(this.Url, uri);
            }

            return new Uri(uri);
        }

        /// <summary>
        /// Applies the timeout, the user agent, and the token when present.
        /// </summary>
        private void InitializeRequest(HttpWebRequest httpWebRequest)
        {
            httpWebRequest.Timeout = this.Timeout;
            httpWebRequest.UserAgent = this.UserAgentString;

            // Add authentication token if available
            if (!string.IsNullOrEmpty(this.AuthenticationToken))
            {
                // The token is sent as the raw Authorization value; no scheme prefix is added.
                httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, this.AuthenticationToken);
                Log.Debug("Authentication token is set");
            }
        }
    }
}
