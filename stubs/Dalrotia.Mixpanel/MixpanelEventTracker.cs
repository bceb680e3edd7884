// Stand-in for the maker's analytics library (Dalrotia.Mixpanel): logs each event it takes and sends nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace Dalrotia.Mixpanel
{
    public interface IMixpanelAvailabilityMonitor
    {
    }

    public class MixpanelEventTracker : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IDictionary<string, object> commonProperties;

        public MixpanelEventTracker(string token, string distinctId, IMixpanelAvailabilityMonitor availabilityMonitor, IDictionary<string, object> commonProperties)
        {
            this.commonProperties = commonProperties ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Raised with the name and properties of each event taken while tracking is enabled.
        /// </summary>
        public static event Action<string, IDictionary<string, object>> EventTracked;

        public bool EventTrackerEnabled { get; set; }

        public Task TrackEventAsync(string eventName, Dictionary<string, object> properties)
        {
            return Task.Run(() => TrackEventSync(eventName, properties));
        }

        public Task TrackEventDeferredAsync(string eventName, int delayMs, Dictionary<string, object> properties)
        {
            return Task.Delay(delayMs).ContinueWith(t => TrackEventSync(eventName, properties));
        }

        public void TrackEventSync(string eventName, Dictionary<string, object> properties)
        {
            if (!EventTrackerEnabled)
            {
                Logger.Debug($"Tracking disabled, event '{eventName}' dropped");
                return;
            }
            var all = commonProperties.Concat(properties ?? new Dictionary<string, object>()).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            Logger.Info($"Event '{eventName}': {string.Join(", ", all.Select(p => p.Key + "=" + p.Value))}");
            EventTracked?.Invoke(eventName, all);
        }

        public void Dispose()
        {
        }
    }
}
