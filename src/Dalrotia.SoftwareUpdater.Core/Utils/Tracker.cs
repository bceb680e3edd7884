/*
 * Process-wide singleton that sends usage events to Mixpanel. The constructor links an
 * InternetConnectionMonitor to a MixpanelAvailabilityMonitor and builds a MixpanelEventTracker
 * from DeviceInfo's token, enabled flag and device-wide common properties. SendEventAsync adds the
 * registry values bundle and download and the current experiment id, then sends at once while
 * online or queues the event when offline. The deferred and sync variants pass the caller's
 * properties unchanged. GetEventMessage maps each EventType to an event name, and every send
 * method swallows exceptions, so a failed send is silent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using Dalrotia.Common.Core.Networking;
using Dalrotia.Mixpanel;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils.AARRR;
using Microsoft.Win32;
using NLog;
using EventHandler = System.EventHandler;
using Environment = System.Environment;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public sealed class Tracker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly MixpanelEventTracker eventTracker;
        /// <summary>
        /// Stays empty when handed to the tracker; the machine id is supplied as distinct_id in
        /// CommonProperties instead.
        /// </summary>
        private readonly string distinctId = string.Empty;
        /// <summary>
        /// Lazy's default thread-safe mode runs the private constructor at most once, on the first
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<Tracker> Lazy = new Lazy<Tracker>(() => new Tracker());

        private Tracker()
        {
            // If construction throws, eventTracker stays null, so later sends throw inside their
            // try blocks and are silently dropped.
            try
            {
                Monitor = new InternetConnectionMonitor();
                AvailabilityMonitor = new MixpanelAvailabilityMonitor(Monitor);

                eventTracker = new MixpanelEventTracker(
                    DeviceInfo.GetTrackingToken(),
                    distinctId,
                    AvailabilityMonitor,
                    CommonProperties)
                { EventTrackerEnabled = DeviceInfo.isTrackingEnabled() };
            }
            catch (Exception e)
            {
                Logger.Error("tracker error: ", e);
            }
        }

        /// <summary>
        /// The only place the event tracker is disposed; the null check covers a failed
        /// constructor.
        /// </summary>
        ~Tracker()
        {
            eventTracker?.Dispose();
        }

        public SwuLicenseStatus LicenseInfo;

        public static Tracker Instance => Lazy.Value;

        public MixpanelAvailabilityMonitor AvailabilityMonitor { get; set; }

        /// <summary>
        /// Built anew on every read but read only once, when the tracker is created; if any lookup
        /// throws, null is passed instead of a dictionary.
        /// </summary>
        private static IDictionary<string, object> CommonProperties
        {
            get
            {
                try
                {
                    // One machine id fills both Device ID and distinct_id.
                    string machineId = DeviceInfo.GetMachineId();

                    return new Dictionary<string, object>
                    {
                        { "$os_version", Environment.OSVersion.Version.ToString(3) },
                        { "$os", "Windows" },
                        { "Os Language", CultureInfo.InstalledUICulture.Name },
                        { "Os Platform", WindowsInfo.OsPlatform },
                        { "Os Type", (int)OsType.Desktop },
                        { ".NET Version", DotNetInfo.GetHighestVersionInstalled() },
                        { "Device ID", machineId },
                        { "distinct_id", machineId},
                        { "token", DeviceInfo.GetTrackingToken()},
                        { "SoftwareUpdater Version", ProductInfo.CurrentVersion },
                        { "SoftwareUpdater Language", CultureInfo.InstalledUICulture.Name }
                    };
                }
                catch
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Static and writable; SendEventAsync reads it on each call, so a change applies to every
        /// later event.
        /// </summary>
        public static string abExperimentId = AARRREventTracker.DefaultExperimentId;

        private InternetConnectionMonitor Monitor { get; set; }

        public void SendEventAsync(EventType eventId, Dictionary<string, object> properties)
        {
            try
            {
                // Registry32 makes a 64-bit process on 64-bit Windows read the key under
                // WOW6432Node, the same place a 32-bit process sees.
                var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Dalrotia\SoftwareUpdater");

                // A missing key or value gives null.
                string bundle = regKey?.GetValue("bundle")?.ToString();
                string download = regKey?.GetValue("download")?.ToString();
                regKey?.Close();

                // Add writes into the caller's dictionary and throws if it already holds bundle,
                // download or Experiment, for example when the same dictionary is sent twice; the
                // catch then drops the event without logging.
                properties.Add("bundle", bundle);
                properties.Add("download", download);
                properties.Add("Experiment", abExperimentId);

                Logger.Debug("Mixpanel Event-Type: " + eventId + " Exp: " + abExperimentId);

                var message = GetEventMessage(eventId);

                // Offline events are deferred by 1000, the same delay argument that
                // SendEventDeffered takes as deferredTime.
                if (!AvailabilityMonitor.IsAvailable)
                {
                    // store Event in Queue for next send-attempt
                    eventTracker.TrackEventDeferredAsync(message, 1000, properties);
                }
                else
                {
                    eventTracker.TrackEventAsync(message, properties);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike SendEventAsync, this adds no registry or experiment properties and defers even
        /// when online.
        /// </summary>
        public void SendEventDeffered(EventType eventId, int deferredTime, Dictionary<string, object> properties)
        {
            try
            {
                var message = GetEventMessage(eventId);
                eventTracker.TrackEventDeferredAsync(message, deferredTime, properties);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passes the properties to TrackEventSync unchanged, without the registry and experiment
        /// properties that SendEventAsync adds.
        /// </summary>
        public void SendEventSync(EventType eventId, Dictionary<string, object> properties)
        {
            try
            {
                var message = GetEventMessage(eventId);
                eventTracker.TrackEventSync(message, properties);
            }
            catch (Exception)
            {
            }
        }

        private string GetEventMessage(EventType eventId)
        {
            switch (eventId)
            {
                case EventType.UpdatePackageClicked:
                    return "Package Update Clicked";

                case EventType.UpdateAllClicked:
                    return "Package Update All Clicked";

                case EventType.StartPatchDeploy:
                    return "Deploy Patch Started";

                case EventType.EndPatchDeploy:
                    return "Deploy Patch Ended";

                case EventType.ErrorPatchDeploy:
                    return "Deploy Patch Error";

                case EventType.InstallPackageClicked:
                    return "Package Install Clicked";

                case EventType.InstallPackage:
                    return "Package Installed";

                case EventType.UninstallPackage:
                    return "Package Uninstalled";

                case EventType.ConfigurationUpdate:
                    return "Configuration Updated";

                case EventType.ScanStarted:
                    return "Software Scan";

                case EventType.UiOpened:
                    return "UI Opened";

                case EventType.VendorUrlOpened:
                    return "Vendor URL Opened";

                case EventType.ApplicationUpdated:
                    return "Application Updated";

                case EventType.SoftwareUpdaterUpdated:
                    return "Client Update";

                case EventType.Heartbeat:
                    return "Heartbeat";

                case EventType.ShavlikPings:
                    return "ShavlikPings";

                case EventType.LicenseActivate:
                    return "License Activation";


                case EventType.ScanDriverClicked:
                    return "Scan Driver Clicked";

                case EventType.ScanDriverDone:
                    return "Scan Driver Done";

                case EventType.UpdateDriverClicked:
                    return "Update Driver Clicked";


                case EventType.StartDriverUpdate:
                    return "Start Driver Update";
                
                case EventType.EndDriverUpdate:
                    return "End Driver Update";

                case EventType.NotificationOpen:
                    return "Notification Opened";

                case EventType.NotificationClicked:
                    return "Notification Clicked";

                case EventType.Test:
                    return "Experiment";

                case EventType.UpsellPageShown:
                    return "Upsell Page Shown";

                case EventType.DownloadPackageClicked:
                    return "Package Download Clicked";

                case EventType.DownloadAllClicked:
                    return "Package Download All Clicked";

                case EventType.UpdateDevelopment:
                    return "Update Development";
            }

            // Any EventType without a case above is sent under the name Error.
            return "Error";
        }

        /// <summary>
        /// Turns connection status changes into AvailabilityChanged events for the Mixpanel tracker
        /// and reports online only while the last known status is Connected.
        /// </summary>
        public sealed class MixpanelAvailabilityMonitor : IMixpanelAvailabilityMonitor
        {
            private readonly IInternetConnectionMonitor internetConnectionMonitor;

            public MixpanelAvailabilityMonitor(IInternetConnectionMonitor internetConnectionMonitor)
            {
                this.internetConnectionMonitor = internetConnectionMonitor;
                // The handler is a lambda, so the subscription cannot be removed and it keeps this
                // monitor reachable from the connection monitor.
                this.internetConnectionMonitor.StatusChanged += (sender, args) => this.OnAvailabilityChanged();
            }

            public event EventHandler<EventArgs> AvailabilityChanged;

            public bool IsAvailable => this.internetConnectionMonitor.LastKnownStatus == InternetConnectionStatus.Connected;

            private void OnAvailabilityChanged()
            {
                try
                {
                    // An exception from one subscriber stops the remaining ones and is swallowed
                    // here.
                    this.AvailabilityChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
