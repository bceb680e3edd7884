/*
 * Exposes the updater's app statuses, quick actions and swu-actions as resources on an ACP message
 * broker. It also sends blocking requests to the backend for A/B tests and bundle data, and
 * converts user licenses with a static helper. MessageBroker must be assigned before
 * RegisterConnectCommunication, which binds each repository to a path under the broker's host
 * name. The constructor creates the ActionHandler that listens on the swu-action repository, so
 * quick actions posted back to /swu-actions reach their callbacks. Backend requests are dispatched
 * asynchronously, and the public wrappers wait up to five seconds for the reply.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using ABTestResponse = Dalrotia.SoftwareUpdater.Core.ABTests.DataObjects.Response;
    using BundleResponse = Dalrotia.SoftwareUpdater.Core.Bundle.DataObjects.Response;
    using NLog;

    using Dalrotia.Acp;
    using Dalrotia.Acp.Resources;
    using Dalrotia.SoftwareUpdater.Core.Licensing;
    using Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response;
    using CommunicationManager.Acp;
    using Dalrotia.Acp.Messages.JsonApi;
    using System.Globalization;
    using Dalrotia.Acp.Messages;

    public class AcpHandler : IDisposable
    {
        /// <summary>
        /// While this is false, RunABExperiment returns null at once without sending any request.
        /// </summary>
        private static readonly bool AB_EXPERIMENT_FRAMEWORK_ENABLED = false;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly AppStatusRepository appStatusRepository = new AppStatusRepository();
        private readonly QuickActionRepository quickActionRepository = new QuickActionRepository();
        private readonly SwuActionRepository swuActionRepository = new SwuActionRepository();

        private ResourceProvider<AppStatus> appStatusProvider;
        private ResourceProvider<QuickAction> quickActionProvider;
        private ResourceProvider<SwuAction> swuActionProvider;

        /// <summary>
        /// Static, so A/B experiment calls are serialized across all AcpHandler instances, with one
        /// pending request at a time.
        /// </summary>
        private static readonly object ABExperimentLock = new object();

        public AcpHandler()
        {
            // This runs before MessageBroker is assigned, so ActionHandler reads the host name
            // only when an action is converted and falls back when it is missing.
            ActionHandler = new ActionHandler(this);
        }

        public AppStatusRepository AppStatusRepository => appStatusRepository;

        public QuickActionRepository QuickActionRepository => quickActionRepository;

        public SwuActionRepository SwuActionRepository => swuActionRepository;

        public ActionHandler ActionHandler { get; }

        internal bool ValidConnection { get; set; }

        /// <summary>
        /// Must be set before RegisterConnectCommunication or any request method, because they
        /// dereference it directly.
        /// </summary>
        public AcpMessageBroker MessageBroker;

        /// <summary>
        /// Requests for paths with no registered provider are queued by the broker instead of being
        /// answered, then the three providers are registered; the method returns true in every
        /// path.
        /// </summary>
        public bool RegisterConnectCommunication()
        {
            MessageBroker.ResourceNotFoundBehaviour = new QueueUnhandledRequestsBehaviour(MessageBroker);

            RegisterAppStatusProvider();
            RegisterQuickActionProvider();
            RegisterSwuActionProvider();

            return true;
        }

        public void Dispose()
        {
        }

        #region Provider Registration
        /// <summary>
        /// Binds appStatusRepository to the /app-statuses path on the broker's host, so broker
        /// requests for that path are answered from the repository.
        /// </summary>
        private void RegisterAppStatusProvider()
        {
            ResourceLocation resourceLocation = new ResourceLocation()
            {
                Host = MessageBroker.HostName,
                Path = "/app-statuses"
            };
            appStatusProvider = new ResourceProvider<AppStatus>(appStatusRepository, resourceLocation, MessageBroker);

            RegisterProvider(appStatusProvider);
        }

        private void RegisterQuickActionProvider()
        {
            ResourceLocation resourceLocation = new ResourceLocation()
            {
                Host = MessageBroker.HostName,
                Path = "/quickactions"
            };
            quickActionProvider = new ResourceProvider<QuickAction>(quickActionRepository, resourceLocation, MessageBroker);

            RegisterProvider(quickActionProvider);
        }

        /// <summary>
        /// This path must match the ActionUri built in ActionHandler.ToAcpQuickAction, because
        /// quick action payloads are posted here and end up in SwuActionRepository.Create.
        /// </summary>
        private void RegisterSwuActionProvider()
        {
            ResourceLocation resourceLocation = new ResourceLocation()
            {
                Host = MessageBroker.HostName,
                Path = "/swu-actions"
            };
            swuActionProvider = new ResourceProvider<SwuAction>(swuActionRepository, resourceLocation, MessageBroker);

            RegisterProvider(swuActionProvider);
        }

        private void RegisterProvider<T>(ResourceProvider<T> provider) where T : class
        {
            // Register the specified ResourceProvider for the resource of the given location.
            MessageBroker.RegisterResource(provider.ResourceLocation, (Request<T> r) => provider.HandleMessage(r));
        }
        #endregion Provider Registration

        /// <summary>
        /// Sends a resource whose only content is an activation-code relationship, with the given
        /// string as its id, as a POST to /v2/licenses on the backend; the reply goes to
        /// responseHandler.
        /// </summary>
        private void CreateUserLicenseAsync(string message, ResponseHandler responseHandler)
        {
            var resource = new Resource<object>();

            resource.AddRelationship("activation-code", new Relationship
            {
                Type = "activation-code",
                Id = message
            });

            var request = Request.Create<object>("POST", "backend", "/v2/licenses", resource);

            MessageBroker.DispatchRequest(request, responseHandler);
        }

        /// <summary>
        /// Builds the URL from optional parts: testId "t1" and lang "en" give
        /// /v2/ab-tests/t1?lang=en, a null testId gives /v2/ab-tests?lang=en, and both null give
        /// /v2/ab-tests.
        /// </summary>
        private void SendABTestRequest(CollectionResponseHandler<ABTestResponse> responseHandler, string testId, string lang)
        {
            string url = "/v2/ab-tests";

            if (testId != null)
            {
                url = url + "/" + testId;
            }

            if (lang != null)
            {
                url = url + "?lang=" + lang;
            }

            var request = Request.Create("GET", "backend", url);
            MessageBroker.DispatchRequest(request, responseHandler);
        }

        /// <summary>
        /// Turns the asynchronous request into a blocking call: the callback stores the reply and
        /// signals the handle, while the caller waits up to 5000 ms; on timeout it returns null and
        /// a later reply is not returned to anyone.
        /// </summary>
        public CollectionResponse<ABTestResponse> RunABExperiment(string experimentId, string lang)
        {
            if (!AB_EXPERIMENT_FRAMEWORK_ENABLED)
            {
                return null;
            }
            lock (ABExperimentLock)
            {
                int timeout = 5000;
                EventWaitHandle evnt = new EventWaitHandle(false, EventResetMode.AutoReset);
                CollectionResponse<ABTestResponse> rsp = null;
                SendABTestRequest(response =>
                {
                    rsp = response;
                    evnt.Set();
                }, experimentId, lang);
                // True only if the callback signaled within the timeout, so rsp is returned only
                // when it has been filled in.
                var success = evnt.WaitOne(timeout);
                return success ? rsp : null;
            }

        }

        private void SendBundleRequest(CollectionResponseHandler<BundleResponse> responseHandler)
        {
            var url = "/v2/app-instances?filter[app.service]=updater";
            var request = Request.Create("GET", "backend", url);
            MessageBroker.DispatchRequest(request, responseHandler);
        }

        /// <summary>
        /// Uses the same wait-for-callback pattern as RunABExperiment, but without the flag or the
        /// lock, so concurrent calls each wait on their own handle.
        /// </summary>
        public CollectionResponse<BundleResponse> GetBundleAndDownloadSource()
        {
            int timeout = 5000;
            EventWaitHandle evnt = new EventWaitHandle(false, EventResetMode.AutoReset);
            CollectionResponse<BundleResponse> rsp = null;
            SendBundleRequest(response =>
            {
                rsp = response;
                evnt.Set();
            });

            var success = evnt.WaitOne(timeout);
            return success ? rsp : null;
        }

        /// <summary>
        /// Keeps only licenses that have a non-blank type and an app id starting with swu, swoe,
        /// aps or isec0, keyed by license id. A null data list yields an empty dictionary, and
        /// entries with an empty id are dropped. For duplicate ids the first entry wins: L1 with
        /// app swu1 followed by L1 with app aps2 gives one entry for swu1.
        /// </summary>
        public static Dictionary<string, LicenseBackendData> ConvertToSWUserLicenseFormat(UserLicensesResponse licenses)
        {
            var results = new Dictionary<string, LicenseBackendData>();

            if (licenses.data == null)
            {
                return results;
            }

            foreach (var userLicense in licenses.data)
            {
                if (string.IsNullOrWhiteSpace(userLicense.attributes.type))
                {
                    continue;
                }

                var appId = userLicense.relationships?.app?.data?.id;
                if (string.IsNullOrWhiteSpace(appId))
                {
                    continue;
                }

                // StartsWith here is case-sensitive, so an app id such as SWU1 is skipped.
                if (!appId.StartsWith("swu") && !appId.StartsWith("swoe") && !appId.StartsWith("aps") && !appId.StartsWith("isec0"))
                {
                    continue;
                }

                // The expiration date is formatted with the invariant culture, so the stored
                // string does not depend on the machine's regional settings.
                var swUserLicense = new LicenseBackendData
                {
                    LicenseType = userLicense.attributes.type,
                    RuntimeUnit = userLicense.attributes.runtime_unit,
                    SubscriptionType = userLicense.attributes.subscription_type,
                    ExpirationDate = userLicense.attributes.expiration_date.ToString(CultureInfo.InvariantCulture),
                    DeviceLimit = userLicense.attributes.devices_limit,
                    Runtime = userLicense.attributes.runtime,
                    Subscription = userLicense.attributes.subscription,
                    AppId = appId
                };

                if (!string.IsNullOrEmpty(userLicense.id) && !results.ContainsKey(userLicense.id))
                {
                    results.Add(userLicense.id, swUserLicense);
                }
            }

            return results;
        }
    }
}
