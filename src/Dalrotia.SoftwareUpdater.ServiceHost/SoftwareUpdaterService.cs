using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.CertificateTools;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools;
using Dalrotia.SoftwareUpdater.ServiceLibrary;
using NLog;

namespace Dalrotia.SoftwareUpdater.ServiceHost
{
    public static class Program
    {
        public static void Main()
        {
            // When run from a console the service starts directly and the main thread sleeps
            // forever, so the process only ends when it is killed or the verifier exits it.
            if (Environment.UserInteractive)
            {
                var service = new SoftwareUpdaterService();
                service.DoStart();
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                // this is when the service will start, not when running the .exe directly!
                ServiceBase.Run(new SoftwareUpdaterService());
            }
        }
    }

    [DesignerCategory("Code")]
    public class SoftwareUpdaterService : ServiceBase
    {
        /// <summary>
        /// Lets interactive runs reach the protected OnStart; a null argument array is passed
        /// because startup ignores arguments.
        /// </summary>
        internal void DoStart()
        {
            OnStart(null);
        }

        public SoftwareUpdaterService()
        {
            ServiceName = "Dalrotia Software Updater ServiceHost";
        }

        internal static System.ServiceModel.ServiceHost CreateNamedPipeServiceHost()
        {
            // When the MAC-based id is an empty string the pipe name falls back to "static", so
            // clients must derive the same prefix to find the endpoint.
            var postfix = Helper.GetMacGuid() == "" ? "static" : Helper.GetMacGuid();
            var baseAddress = $"net.pipe://localhost/{postfix}SoftwareUpdaterSvc/";
            var netNamedPipeBinding = new NetNamedPipeBinding()
            {
                ReceiveTimeout = TimeSpan.MaxValue
            };

            // The singleton is handed to the host, so the service starts with the host on every
            // runtime (Mono's WCF would create it only at the first call).
            var serviceHost = new System.ServiceModel.ServiceHost(new global::Dalrotia.SoftwareUpdater.ServiceLibrary.SoftwareUpdater(), new[] { new Uri(baseAddress) });
            var serviceEndpoint = serviceHost.AddServiceEndpoint(typeof(SoftwareUpdater.Core.Interfaces.ISoftwareUpdaterWithCallBack), netNamedPipeBinding, baseAddress);
            serviceEndpoint.Behaviors.Add(new ServiceMessageInspector.WcfMessageEndpointBehavior());
            return serviceHost;
        }

        private void Rest()
        {
            // The logger is assigned only here, after assembly verification, so NLog is not loaded
            // from unverified files; until then it is null, which is why OnStop uses ?.
            Logger = LogManager.GetCurrentClassLogger();

            Logger.Info("SWU Service: OnStart");

            // A host left over from an earlier start is closed before a new one is created on the
            // same pipe address.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            try
            {
                serviceHost = CreateNamedPipeServiceHost();
                Logger.Debug("Named pipe created");

                if (serviceHost == null)
                {
                    Logger.Info("SWU Service: not found");
                    return;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                return;
            }

            try
            {
                Logger.Debug("Opening service host");
                serviceHost.Open();
                Logger.Debug("Service host opened.");
            }
            catch (Exception exception)
            {
                Logger.Error(exception);

                // The host that failed to open is aborted, so OnStop's Close finds it closed.
                // Rethrown, so a failed Open faults the startup task; OnStop still sees the task as
                // ended and stops the rest.
                serviceHost.Abort();
                throw;
            }

            var beta = string.Empty;

            try
            {
                // A failure to detect the beta flag is only logged and must not stop the service
                // from starting.
                if (Helper.IsBetaVersion())
                {
                    beta = "BETA";
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }

            Logger.Info($"SWU Service: started, version: {ProductInfo.CurrentVersion} {beta}");
        }

        private static Logger Logger;

        private Task _startServiceTask;
        private System.ServiceModel.ServiceHost serviceHost = null;

        protected override void OnStart(string[] args)
        {
            // The work runs on a background task so that OnStart returns quickly to the Service
            // Control Manager, whose start timeout would otherwise apply.
            _startServiceTask = Task.Run(() =>
            {
                // These extra names are added to the trusted publisher list alongside the built-in
                // Dalrotia and Microsoft names.
                string[] knownShavlikCompanyNames = { "Shavlik Technologies", "Shavlik" };
                var trustedCompanyList = KnownCommonNames.Dalrotia.Concat(KnownCommonNames.Microsoft).Concat(knownShavlikCompanyNames).ToArray();
                const string eventLogSourceName = "Dalrotia SWU";
                var assemblyLoadVerifier = new AssemblyLoadVerifier(AppDomain.CurrentDomain, eventLogSourceName, trustedCompanyList);

                // Verification must finish before Rest, which loads the service library and NLog;
                // a failed check ends the process.
                VerifyAssemblies(eventLogSourceName, assemblyLoadVerifier, SwuFiles.GetAbsolutePathOfAllAssemblies());

                this.Rest();
            });
        }

        private static void VerifyAssemblies(string eventLogSourceName, AssemblyLoadVerifier assemblyLoadVerifier, System.Collections.Generic.IEnumerable<string> assembliesAbsolutePath)
        {
            try
            {
                var result = assemblyLoadVerifier.LockAndVerifyAssemblies(assembliesAbsolutePath);
                if (!result)
                {
                    // Exits the whole process with -1 rather than throwing, because an exception
                    // on the startup task would go unobserved.
                    Environment.Exit(-1);
                }
            }
            catch (Exception exception)
            {
                // Written straight to the Windows event log because NLog may not be loaded yet, or
                // may not be trusted.
                EventLog.WriteEntry(eventLogSourceName, $"Failed to verify assemblies: {exception.Message}", EventLogEntryType.Error);
                Environment.Exit(-1);
            }
        }

        protected override void OnStop()
        {
            Logger?.Info("SWU Service: OnStop");

            // Waits up to 30 seconds for startup to end, also by failing, before closing the host,
            // so the host is not closed while Rest is still creating it. WaitAny does not rethrow
            // a failed startup.
            if (Task.WaitAny(new[] { _startServiceTask }, TimeSpan.FromSeconds(30)) == 0)
            {
                serviceHost?.Close();

                // WCF leaves a singleton handed to the host alone: its own hosts, scheduler and job
                // queue are released here.
                (serviceHost?.SingletonInstance as ServiceLibrary.SoftwareUpdater)?.Dispose();

                // The toast bridge process is matched only by name, without its .exe extension (a
                // process that ends during the search is skipped); only the first match is killed.
                var process = Process.GetProcessesByName("DalrotiaSoftwareUpdaterToastNotificationsBridge").FirstOrDefault();
                process?.Kill();

                Logger?.Info($"SWU Service: stopped, version: {ProductInfo.CurrentVersion}");
            }
            else
            {
                Logger?.Error("Unable to correctly stop service - service was not started in 30 seconds");
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
