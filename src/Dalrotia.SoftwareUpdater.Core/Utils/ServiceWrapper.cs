/*
 * Builds one duplex named-pipe channel factory in the constructor and gives out channels from it
 * through Service. Service keeps using the current channel until it is missing, faulted or closed,
 * and then replaces it. The channel field is shared state guarded by lockChannel, so concurrent
 * callers get the same channel. Dispose aborts both the channel and the factory.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Interfaces;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    /// <summary>
    /// The WCF client of the service's main pipe, net.pipe://localhost/{machine id}SoftwareUpdaterSvc/,
    /// with the callbacks going to the client object when it takes them, else ignored.
    /// </summary>
    public class ServiceWrapper : IDisposable
    {
        private readonly object lockChannel = new object();
        private readonly DuplexChannelFactory<ISoftwareUpdaterWithCallBack> factory;
        private ISoftwareUpdaterWithCallBack channel;

        public ServiceWrapper(object client, IEndpointBehavior behavior)
        {
            // When GetMacGuid returns an empty string, the postfix becomes "static", so the pipe
            // address is still well formed.
            var postfix = Helper.GetMacGuid() == "" ? "static" : Helper.GetMacGuid();
            // A receive timeout of TimeSpan.MaxValue stops an idle duplex session from timing out,
            // so service callbacks can still arrive after long quiet periods.
            var binding = new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue };
            // A null client, or a client without the callback interface, gets IgnoredCallbacks
            // because a duplex factory always needs a callback object.
            factory = new DuplexChannelFactory<ISoftwareUpdaterWithCallBack>(new InstanceContext(client as ISoftwareUpdaterServiceCallback ?? new IgnoredCallbacks()), binding,
                new EndpointAddress($"net.pipe://localhost/{postfix}SoftwareUpdaterSvc/"));
            if (behavior != null)
            {
                // The behavior has to be on the endpoint before Service creates the first channel,
                // because that call opens the factory.
                factory.Endpoint.EndpointBehaviors.Add(behavior);
            }
        }

        public ISoftwareUpdaterWithCallBack Service
        {
            get
            {
                lock (lockChannel)
                {
                    var state = (channel as ICommunicationObject)?.State;
                    // A missing channel shows up as a null state. Created, Opening, Opened and
                    // Closing channels are reused, and only faulted or closed ones are aborted and
                    // replaced.
                    if (state == null || state == CommunicationState.Faulted || state == CommunicationState.Closed)
                    {
                        (channel as ICommunicationObject)?.Abort();
                        channel = factory.CreateChannel();
                    }

                    return channel;
                }
            }
        }

        public void Dispose()
        {
            (channel as ICommunicationObject)?.Abort();
            // Abort is used rather than Close because it neither waits on the pipe nor throws for
            // a faulted object.
            factory.Abort();
        }

        /// <summary>
        /// The callback object of a client that takes no callbacks.
        /// </summary>
        private class IgnoredCallbacks : ISoftwareUpdaterServiceCallback
        {
            public void OnCallbackJobProgressService2Client(ClientJobProgress jobProgress)
            {
            }

            public void OnCallbackJobProgressToLayer(string serializedJobProgress)
            {
            }

            public void OnProductChangeNotificationToLayer(string serializedStringProductEventArg)
            {
            }

            public void OnGeneralMessageNotificationToLayer(string serializedStringGeneralMessageEventArg)
            {
            }
        }
    }
}
