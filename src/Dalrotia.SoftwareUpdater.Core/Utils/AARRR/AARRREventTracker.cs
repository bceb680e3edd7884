using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dalrotia.Acp;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core.Utils.AARRR
{
    /// <summary>
    /// Sends the AARRR funnel events (heartbeat, app open, feature used) to the backend through
    /// the ACP message broker.
    /// </summary>
    public class AARRREventTracker : IEventTracker
    {
        /// <summary>
        /// The experiment events belong to while no A/B test has named one.
        /// </summary>
        public static string DefaultExperimentId = "default";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each InitInstance call replaces the instance held here.
        /// </summary>
        private static AARRREventTracker instance;
        private readonly IAcpMessageBroker broker;

        private AARRREventTracker(IAcpMessageBroker broker)
        {
            this.broker = broker;
        }

        public static void InitInstance(IAcpMessageBroker broker)
        {
            instance = new AARRREventTracker(broker);
        }

        /// <summary>
        /// Null until InitInstance has run.
        /// </summary>
        public static AARRREventTracker GetInstance()
        {
            return instance;
        }

        public void FeatureUsed(string featureName)
        {
            FeatureUsed(featureName, null);
        }

        public void FeatureUsed(string featureName, IDictionary<string, object> parameters)
        {
            Send("feature-used", featureName, parameters);
        }

        public void Heartbeat()
        {
            Send("heartbeat", null, null);
        }

        public void AppOpen(string name)
        {
            Send("app-open", name, null);
        }

        /// <summary>
        /// Fire and forget: errors while building or dispatching are logged, not thrown. Experiment
        /// is read from Tracker.abExperimentId at send time.
        /// </summary>
        private void Send(string eventName, string name, IDictionary<string, object> parameters)
        {
            try
            {
                var resource = new Resource<AARRREvent>
                {
                    Type = "aarrr-events",
                    Attributes = new AARRREvent { Event = eventName, Name = name, Experiment = Tracker.abExperimentId, Parameters = parameters }
                };
                // The callback runs whenever the broker answers. It only logs, and only statuses
                // of 400 and above.
                broker.DispatchRequest(Request.Create("POST", "backend", "/v2/aarrr-events", resource), response =>
                {
                    if (response.Status >= 400)
                    {
                        Logger.Warn("AARRR event {0} not accepted: {1}", eventName, response.Status);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// DataMember names fix the lower-case keys sent to the backend. Name and Parameters may be
        /// null, e.g. for a heartbeat.
        /// </summary>
        [DataContract]
        public class AARRREvent
        {
            [DataMember(Name = "event")] public string Event { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "experiment")] public string Experiment { get; set; }
            [DataMember(Name = "parameters")] public IDictionary<string, object> Parameters { get; set; }
        }
    }
}
