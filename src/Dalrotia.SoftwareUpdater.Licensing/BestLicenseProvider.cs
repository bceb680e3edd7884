using System;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.Acp;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.SoftwareUpdater.Licensing.ResourceTypes;
using NLog;
using ServiceStack;

namespace Dalrotia.SoftwareUpdater.Licensing
{
    public class LicenseChangedEventArgs : EventArgs
    {
        public LicenseChangedEventArgs(License license)
        {
            License = license;
        }

        public License License { get; }
    }

    /// <summary>
    /// Asks the launcher over ACP for the licence of one app and keeps the last one it answered in the cache.
    /// </summary>
    public class BestLicenseProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string appId;
        private readonly IAcpMessageBroker messageBroker;
        private readonly JsonLicenseCache licenseCache;

        public BestLicenseProvider(string appId, IAcpMessageBroker messageBroker, JsonLicenseCache licenseCache)
        {
            this.appId = appId;
            this.messageBroker = messageBroker;
            this.licenseCache = licenseCache;
        }

        /// <summary>
        /// Raised when the launcher answers with a licence while the cache held none, or with none (null) while
        /// it held one; a change from one licence to another is raised by the service, which compares them.
        /// </summary>
        public event EventHandler<LicenseChangedEventArgs> OnLicenseUpdated;

        public License GetLastKnownLicense()
        {
            License license;
            return licenseCache.TryGet(out license) ? license : null;
        }

        /// <summary>
        /// Completes with the launcher's answer; without an answer it does not complete, so callers wait with
        /// a timeout. An error answer gives the last known licence.
        /// </summary>
        public Task<License> GetLicenseAsync()
        {
            var result = new TaskCompletionSource<License>();
            var request = Request.Create("GET", "launcher", "/licenses?filter[app]=" + appId);
            messageBroker.DispatchRequest(request, new CollectionResponseHandler<License>(response => result.TrySetResult(Accept(response))));
            return result.Task;
        }

        private License Accept(CollectionResponse<License> response)
        {
            var known = GetLastKnownLicense();
            if (response.Payload == null)
            {
                Logger.Warn($"Launcher answered the licence request with status {response.Status}");
                return known;
            }
            var license = response.Payload.Data?.FirstOrDefault()?.Attributes;
            if (license.ToJson() != known.ToJson())
            {
                try
                {
                    if (license == null)
                    {
                        licenseCache.Clear();
                    }
                    else
                    {
                        licenseCache.Update(license);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Licence cache not updated");
                }
                if (known == null || license == null)
                {
                    OnLicenseUpdated?.Invoke(this, new LicenseChangedEventArgs(license));
                }
            }
            return license;
        }
    }
}
