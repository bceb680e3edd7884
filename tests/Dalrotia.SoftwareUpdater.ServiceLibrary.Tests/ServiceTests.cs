/*
 * Runs the whole service in-process and drives it through its public methods, its message broker,
 * its WCF hosts and the registry. ServiceFixture is shared by every test in ServiceTests. It
 * writes a one-patch catalog and an uninstall entry, and swaps the factory's static assessment for
 * one built with the test licence. It then starts the service and takes the main host's singleton,
 * and Dispose stops the service through OnStop. Private fields and methods are reached by
 * reflection with names as strings, so renaming them breaks these tests only at run time. Small
 * private classes stand in for the business layer, the old API's client and the new API's
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.Acp.Resources;
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.ServiceHost;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf;
using Dalrotia.Spotlight.Common.Interface.Issues.Details;
using Microsoft.Win32;
using ServiceStack;
using Xunit;
using WcfHost = System.ServiceModel.ServiceHost;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Tests
{
    /// <summary>
    /// Starts the service once as mono-service does (DoStart). The patch engine gets a licence code
    /// of the tests' own and a one-product catalog (format: stubs/ST.Engines.Metadata/MetadataExporter.cs):
    /// Acme Tool 1.0.0 is installed, 1.2 is out.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Display name written to the registry and looked up in scan results by several tests.
        /// </summary>
        public const string Acme = "Acme Tool 1 (x64)";
        private const string Licence = "test-licence", UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ServiceTestAcme";
        public readonly SoftwareUpdaterService Host = new SoftwareUpdaterService();
        public readonly SoftwareUpdater Service;

        public ServiceFixture()
        {
            Directory.CreateDirectory(ProductInfo.ShavlikFolderPath);
            // ZipArchiveMode.Create needs the file absent, so a catalog left from an earlier run
            // is removed first.
            File.Delete(ProductInfo.ShavlikCatalogPath);
            using (var zip = ZipFile.Open(ProductInfo.ShavlikCatalogPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("catalog.xml").Open()))
            {
                writer.Write("<catalog version='2.0.1' built='2024-05-01'><products><vendor id='1' name='Acme'><family id='2' name='Acme Tool'><version id='3' name='1.x'>" +
                             "<product id='4' name='Acme Tool 1' searchCriteria='Acme Tool'/></version></family></vendor></products><bulletins/><patches>" +
                             "<patch uid='6f1c7a52-0000-4000-8000-000000000001' product='4' name='Acme Tool 1.2' kb='Q1.2' type='1' severity='1' fixedVersion='1.2' released='2024-01-01'>" +
                             "<download lang='1033' file='acme-1.2.exe' url='file:///srv/acme-1.2.exe' size='10' method='1' sha256='00'/></patch></patches></catalog>");
            }

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", Acme);
                key.SetValue("DisplayVersion", "1.0.0");
            }

            // Replaces the factory's private static assessment before startup, so the service
            // scans with the test licence and catalog.
            typeof(BusinessLayerFactory).GetField("ivantiAssessment", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new IvantiAssessment(Licence, ProductInfo.ShavlikCatalogPath, null, false, null));
            // The executer's metadata is built with the same licence code.
            Executer.Instance.Metadata = () => new IvantiMetadata(Licence);
            Host.DoStart();
            // Waiting on the private start task makes startup complete before serviceHost's
            // singleton is read.
            Field<Task>(Host, "_startServiceTask").Wait();
            Service = (SoftwareUpdater)Field<WcfHost>(Host, "serviceHost").SingletonInstance;
        }

        /// <summary>
        /// Reads a private instance field by name. The field must be declared on the owner's
        /// runtime type, because GetField with these flags does not return private fields of base
        /// classes.
        /// </summary>
        public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Asks the condition until it holds, at most a minute; a condition that starts something is asked no more once it holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var met = false;
            // met is assigned inside the loop test, so after the last try it holds the final
            // answer that the assertion checks.
            for (var i = 0; i < 600 && !(met = condition()); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(met);
        }

        /// <summary>
        /// Opens the 32-bit view of LocalMachine; CreateSubKey creates the key if it is absent and
        /// returns it writable, and callers dispose it.
        /// </summary>
        public static RegistryKey ProductKey() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Dalrotia\SoftwareUpdater");

        /// <summary>
        /// Stops the service as the service runner does, so its hosts are closed before the process ends.
        /// </summary>
        public void Dispose()
        {
            // OnStop is protected, so reflection is used to run the same stop path the service
            // runner takes.
            typeof(SoftwareUpdaterService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Host, null);
            // Releases the static metadata manager and scanner before the catalog they were built
            // on is deleted.
            BusinessLayerFactory.DisposeMetadataManagerandPatchScanner();
            // The false argument means a key that is already gone raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            File.Delete(ProductInfo.ShavlikCatalogPath);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;
        private readonly SoftwareUpdater service;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            service = fixture.Service;
        }

        [Fact]
        public void DoStartOpensTheMainAndBothSpotlightHosts()
        {
            // GetInstance must return the same object that the main host serves as its singleton.
            Assert.Same(service, SoftwareUpdater.GetInstance());
            Assert.All(new[] { ServiceFixture.Field<WcfHost>(fixture.Host, "serviceHost"), ServiceFixture.Field<WcfHost>(service, "oldWcfApiHost"), ServiceFixture.Field<WcfHost>(service, "newWcfApiHost") },
                host => Assert.Equal(CommunicationState.Opened, host.State));
        }

        [Fact]
        public void ScanJobGivesItsProductsAndTheLastScanInfo()
        {
            // Enough programs for a result of more than one chunk (64000 characters).
            const string others = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ServiceTestOther";
            // Each key gets an index suffix, so the finally block can delete exactly these 150.
            for (var i = 0; i < 150; i++)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(others + i))
                {
                    key.SetValue("DisplayName", "Other Program " + i);
                    key.SetValue("DisplayVersion", "1.0");
                }
            }

            try
            {
                // Set one second back, so a scan time recorded right away still compares as not
                // earlier.
                var started = DateTime.Now.AddSeconds(-1);
                var id = service.ScanListOfApplicationsAsync("service-test-scan", -1);
                // The job is created by the first call and run by StartJob; once finished it no
                // longer appears in GetListOfJobs(false).
                Assert.True(service.StartJob(id));
                ServiceFixture.WaitFor(() => service.GetListOfJobs(false).All(j => j.Id != id));

                // As the client layer reads it: the parts joined, read as the type the service names.
                var parts = Enumerable.Range(0, 10).Select(i => service.GetSerializedJobResult(id, i)).TakeWhile(part => part != null).ToList();
                Assert.True(parts.Count > 1);
                // The type name the service reports drives deserialization, and the cast checks
                // that it names a list of products.
                var products = (List<Core.Products.Product>)Helper.DeserializeObject(string.Concat(parts), service.GetSerializedJobResultType(id));
                Assert.Equal(products.Count, service.GetJobResult(id).Count());
                // The product is outdated because the installed 1.0.0 is below the catalog's 1.2
                // fix.
                Assert.True(Assert.Single(products, p => p.DisplayName == ServiceFixture.Acme).IsOutDated);
                Assert.True(service.GetLastScanInfo().LastScanTime >= started);
            }
            finally
            {
                for (var i = 0; i < 150; i++)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(others + i, false);
                }
            }
        }

        [Fact]
        public void LaunchersScanActionStartsTheBackgroundScanAndIsUsableAgainAfterIt()
        {
            // Requests go through the licence provider's static broker, on which the service's
            // updater paths are registered.
            var broker = BestAcpLicenseProvider._messageBroker;
            // The previous scan job is kept so the new one can be told apart from it.
            var before = Executer.Instance.GetJob("#Scan#");
            // A JSON:API POST of a swu-action with the command scan, whose response is ignored.
            broker.DispatchRequest(new Request
            {
                Verb = "POST", Host = "updater", Path = "/swu-actions",
                Body = "{\"data\":{\"type\":\"swu-action\",\"attributes\":{\"command\":\"scan\",\"id\":\"1\"}}}"
            }, response => { });

            // Waits until the #Scan# key holds a new job object that has a serialized result,
            // meaning the background scan finished.
            ServiceFixture.WaitFor(() => Executer.Instance.GetJob("#Scan#") is var scan && scan != before && scan.SerializedResult != null);
            CollectionResponse<QuickAction> actions = null;
            // Quick actions are read after the scan, and their single action must be enabled
            // again.
            broker.DispatchRequest<QuickAction>(Request.Create("GET", "updater", "/quickactions"), r => actions = r);
            ServiceFixture.WaitFor(() => actions != null);
            Assert.True(actions.Payload.Data.Single().Attributes.Enabled);
        }

        [Fact]
        public void LicenceWithoutLauncherIsTheFreeDefault()
        {
            // Expected results: 47.5 hours left is reported as 48, and an expiration already past
            // gives 0 rather than a negative count.
            LicenseInformationSingleton.Instance.LicenseStatus = new SwuLicenseStatus("swu") { LicenseType = LicenseTypes.Paid, ExpirationDate = DateTime.UtcNow.AddHours(47.5) };
            Assert.Equal(48, service.GetLicenseRemainingHours());
            LicenseInformationSingleton.Instance.LicenseStatus.ExpirationDate = DateTime.UtcNow.AddDays(-1);
            Assert.Equal(0, service.GetLicenseRemainingHours());

            // No launcher answers in the test process, so retrieval yields a Free licence for app
            // swu and stores that same object in the singleton.
            var licence = service.RetrieveLicenseInformation();
            Assert.Equal(("swu", LicenseTypes.Free), (licence.AppId, licence.LicenseType));
            Assert.Same(licence, LicenseInformationSingleton.Instance.LicenseStatus);
        }

        [Fact]
        public void BundleRefreshThatFailsDoesNotThrowIntoTheStart()
        {
            // A new handler replaces the service's own for this call, and the finally block
            // restores the running one so later tests are unaffected.
            var handler = typeof(SoftwareUpdater).GetField("_acpHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            var running = handler.GetValue(service);
            handler.SetValue(service, new CommunicationManager.Acp.AcpHandler());
            try
            {
                // The test passes only if this call returns; a throw inside it would surface as
                // TargetInvocationException and fail the test.
                typeof(SoftwareUpdater).GetMethod("RefreshBundleInformationInRegistry", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }
            finally
            {
                handler.SetValue(service, running);
            }
        }

        [Fact]
        public void UpdateFeatureFollowsTheTrialAndTheFreeUpdateCounter()
        {
            // Deleting these three values gives the fresh state in which update is enabled; the
            // test calls this again at the end to leave that state behind.
            void NewTrial()
            {
                using (var key = ServiceFixture.ProductKey())
                {
                    new[] { "SvcParam0", "SvcParam1", "SvcParam10" }.ToList().ForEach(name => key.DeleteValue(name, false));
                }
            }

            NewTrial();
            Assert.True(service.IsUpdateFeatureEnabled(null));
            // After four decrements the count reads 0 and update is disabled, and a single
            // increment enables it again.
            for (var i = 0; i < 4; i++)
            {
                service.DecreaseUpdateableAppCounter();
            }

            Assert.Equal(0, service.GetUpdateableApplicationsCount());
            Assert.False(service.IsUpdateFeatureEnabled(null));
            service.IncreaseUpdateableAppCounter();
            Assert.True(service.IsUpdateFeatureEnabled(null));

            using (var key = ServiceFixture.ProductKey())
            {
                // Yesterday's ticks, encrypted with the service's helper, mark the trial expired,
                // which disables update even with the counter at 1.
                key.SetValue("SvcParam10", Helper.EncryptValue(DateTime.Now.AddDays(-1).Ticks));
            }

            Assert.True(service.IsTrialPeriodExpired());
            Assert.False(service.IsUpdateFeatureEnabled(null));
            NewTrial();
        }

        [Fact]
        public void ContentSentInChunksIsSavedAtTheLast()
        {
            var file = Path.Combine(Path.GetTempPath(), "service-test-" + Guid.NewGuid());
            // Each non-final call appends and returns the total length so far, 5 then 8, without
            // creating the file; the final call writes all nine characters and returns 0.
            Assert.Equal(5, service.AddContentToFileAndSaveSecure(file, "abcde", false, false));
            Assert.Equal(8, service.AddContentToFileAndSaveSecure(file, "fgh", false, false));
            Assert.False(File.Exists(file));
            Assert.Equal(0, service.AddContentToFileAndSaveSecure(file, "i", false, true));
            Assert.Equal("abcdefghi", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void OldSpotlightApiScanListsTheUpdateableProduct()
        {
            const string address = "net.tcp://localhost:42133/SwuSpotlightService";
            // A separate host on a fixed port serves the old API for this test, and the finally
            // block closes it so the port is released.
            var host = new WcfHost(typeof(SwuSpotlightService));
            host.AddServiceEndpoint(typeof(ISwuSpotlightService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            try
            {
                // The duplex contract needs a callback object from the client, here one that
                // ignores progress.
                var client = new DuplexChannelFactory<ISwuSpotlightService>(new InstanceContext(new PluginClient()), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
                // Scan returns JSON, which ServiceStack's FromJson parses into issue details.
                var issue = Assert.Single(client.Scan(true).FromJson<List<OutdatedSoftwareUpdaterIssueDetail>>(), i => i.DisplayName == ServiceFixture.Acme);
                // The current version comes from the registry entry and the new version from the
                // catalog patch.
                Assert.Equal(("1.0.0", "1.2"), (issue.CurrentVersion, issue.NewVersion));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void NewSpotlightApiScansAndGivesTheLastResultAlsoMocked()
        {
            var callback = new StatusCallback();
            // The callback is both the callback channel and the task runner, so operations run as
            // thread-pool tasks and their finished statuses reach its queue.
            var api = new SpotlightIntegratedSwuService(new SoftwareUpdaterBusinessLayer(SwuExecutor.Wrap(Executer.Instance)), () => callback, callback);

            Assert.True(api.InitiateScan());
            // Blocks for up to a minute waiting for the scan's finished status.
            var result = callback.NextScanResult();
            Assert.Equal(ResultStateCode.Successful, result.StateCode);
            Assert.Equal(ProductState.Outdated, result.FoundProducts.Values.Single(p => p.Name == ServiceFixture.Acme).ProductState);
            Assert.Equal(result.FoundProducts.Keys, api.GetLastScanResult().FoundProducts.Keys);

            var mocked = new ProductIdentifier("mocked-product");
            // Writes a mocked result to the path that the new API reads when the registry values
            // below switch mocking on, with a scan duration of 0 seconds.
            new MockedResultsFileReaderWriter().Write(ProductInfo.FullNewWCFAPIMockedScanResultFilePath, new MockedScanResult
            {
                FoundProductsArray = new[] { new KeyValuePair<ProductIdentifier, Product>(mocked, new Product { Id = mocked, Name = "Mocked" }) }
            });
            using (var key = ServiceFixture.ProductKey())
            {
                key.SetValue("NewWCFAPIMockedScanAndUpdate", "true");
                key.SetValue("NewWCFAPIMockedScanDurationSec", "0");
            }

            try
            {
                Assert.True(api.InitiateScan());
                Assert.Equal("Mocked", callback.NextScanResult().FoundProducts[mocked].Name);
                Assert.Equal(new[] { mocked }, api.GetLastScanResult().FoundProducts.Keys);
            }
            finally
            {
                // Removes both values so later scans in the same process are real again.
                using (var key = ServiceFixture.ProductKey())
                {
                    key.DeleteValue("NewWCFAPIMockedScanAndUpdate");
                    key.DeleteValue("NewWCFAPIMockedScanDurationSec");
                }
            }
        }

        [Fact]
        public void NewSpotlightApiSendsAScanOrUpdateThatThrowsAsFailedAndTakesTheNextOne()
        {
            var callback = new StatusCallback();
            // A business layer whose scan and update always throw.
            var api = new SpotlightIntegratedSwuService(new ThrowingLayer(), () => callback, callback);

            Assert.True(api.InitiateScan());
            // The exception from the scan reaches the callback as a Failed status instead of
            // escaping.
            Assert.Equal(ResultStateCode.Failed, callback.NextScanResult().StateCode);
            // Retried because the previous operation may still be finishing; once InitiateUpdate
            // returns true, WaitFor calls it no more.
            ServiceFixture.WaitFor(() => api.InitiateUpdate(new ProductIdentifier("p")));
            Assert.Equal(ResultStateCode.Failed, callback.Next().UpdateResult.StateCode);
            ServiceFixture.WaitFor(() => api.InitiateScan());
        }

        [Fact]
        public void StopAfterTheHostFailedToOpenStillClosesIt()
        {
            // A host without an endpoint fails to open, as Rest's host may; the start task ends faulted.
            var stopping = new SoftwareUpdaterService();
            var host = new WcfHost(typeof(SwuSpotlightService));
            typeof(SoftwareUpdaterService).GetField("serviceHost", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stopping, host);
            // The faulting open runs as the stored start task, which is where OnStop looks for the
            // start task.
            typeof(SoftwareUpdaterService).GetField("_startServiceTask", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stopping, Task.Run(() => host.Open()));

            typeof(SoftwareUpdaterService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(stopping, null);
            // The host ends Closed even though its open failed.
            Assert.Equal(CommunicationState.Closed, host.State);
        }

        private class ThrowingLayer : ISoftwareUpdaterBusinessLayer
        {
            /// <summary>
            /// Empty accessors accept subscribers and never call them.
            /// </summary>
            public event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged { add { } remove { } }

            public ScanResult Scan(IProgress<int> progress) => throw new IOException("scan failed");

            public UpdateResult Update(ProductIdentifier productIdentifier) => throw new IOException("update failed");

            public ScanResult GetLastScanResults() => null;

            public DateTimeOffset? GetLastUpdateAttemptTimeStamp() => null;
        }

        private class PluginClient : ISoftwareUpdaterSpotlightClient
        {
            public void NotifyClient(int percentage)
            {
            }
        }

        /// <summary>
        /// Spotlight's side of the new interface: keeps the finished scans and updates it is told of.
        /// </summary>
        private class StatusCallback : ISpotlightIntegratedSwuCallbackService, ITaskRunner
        {
            /// <summary>
            /// Statuses are added from worker threads while the test thread waits in Next, so the
            /// collection must be thread-safe.
            /// </summary>
            private readonly System.Collections.Concurrent.BlockingCollection<Status> finished = new System.Collections.Concurrent.BlockingCollection<Status>();

            public void OnStatusChanged(Status status)
            {
                // Only finished statuses are queued; all other states are dropped.
                if (status.OperationState == OperationState.Finished)
                {
                    finished.Add(status);
                }
            }

            public void OnLastUpdateAttemptTimeStampChanged(DateTimeOffset timeStamp)
            {
            }

            public Task RunOnThreadPoolThread(Action action) => Task.Run(action);

            public ScanResult NextScanResult() => Next().ScanResult;

            public Status Next()
            {
                // Waits at most 60 seconds, so a missing status fails the test instead of hanging
                // it.
                Assert.True(finished.TryTake(out var status, 60000));
                return status;
            }
        }
    }
}
