/*
 * Covers core helpers through registry values, files and events: trial counters, product settings,
 * registry app-path lookups, job progress, licence persistence, binary version info, event
 * tracking and A/B grouping. A static constructor writes the machine's telemetry id before any
 * test runs. The tracker and grouping tests depend on that id. Registry state under the product
 * key is shared between tests, so the trial test clears its own values before it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalrotia.Mixpanel;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.FunctionalGrouping;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Microsoft.Win32;
using Xunit;

namespace Dalrotia.SoftwareUpdater.Core.Tests
{
    public class CoreTests
    {
        // The machine's telemetry id is in place before any test reads (and the process caches) the machine id.
        static CoreTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Classes\{80b8c23c-16e0-4cd8-bbc3-cecec9a78b79}"))
            {
                // This value comes back as distinct_id in the tracker test and feeds the grouping
                // test.
                key.SetValue("telemetry", "core-tests-machine");
            }
        }

        /// <summary>
        /// Opens the product key in the 32-bit view, creating it if needed. Callers dispose the key
        /// they get back.
        /// </summary>
        private static RegistryKey ProductKey() =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Dalrotia\SoftwareUpdater");

        private static string NewFolder()
        {
            // GetRandomFileName only produces a name, so the folder is created here. It is not
            // deleted afterwards.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void TrialGivesThreeUpdatesUntilItExpires()
        {
            using (var key = ProductKey())
            {
                // Deleting these values gives a fresh trial with a full counter of three.
                foreach (var name in new[] { "SvcParam0", "SvcParam1", "SvcParam10", "SvcParam11" })
                {
                    key.DeleteValue(name, false);
                }
            }

            Assert.False(Helper.IsTrialExpired());
            Assert.Equal(3, Helper.GetUpdateableApplicationsCount());
            // Lowering the counter to 2 shows that the first renewal really refills it to 3.
            Helper.SetUpdateableApplicationsCount(2);
            Assert.True(Helper.RenewAppCounter()); // first call stamps the reset time and refills
            Assert.Equal(3, Helper.GetUpdateableApplicationsCount());
            Assert.False(Helper.RenewAppCounter()); // the next refill is one period away

            using (var key = ProductKey())
            {
                // Writing yesterday's ticks, encrypted, into SvcParam10 is read as an expired
                // trial. Expiry drops the count to 0 and blocks renewal.
                key.SetValue("SvcParam10", Helper.EncryptValue(DateTime.Now.AddDays(-1).Ticks));
            }

            Assert.True(Helper.IsTrialExpired());
            Assert.Equal(0, Helper.GetUpdateableApplicationsCount());
            Assert.False(Helper.RenewAppCounter());
        }

        [Fact]
        public void ProductSettingsAreSavedAndReadBack()
        {
            var folder = NewFolder();
            // A second instance on the same folder reads the values back, which proves they were
            // saved. The list "a,b" returns as two ids.
            new ProductSettings(folder).SaveAutoUpdateSetting(ProductSettingsEntity.ProductAutoUpdateMode.Selected, "a,b");

            var settings = new ProductSettings(folder);
            Assert.Equal(ProductSettingsEntity.ProductAutoUpdateMode.Selected, settings.GetAutoUpdateMode());
            Assert.Equal(new[] { "a", "b" }, settings.GetAutoUpdateIdList());

            settings.SaveIvantiToday("01.02.2020");
            Assert.Equal("01.02.2020", new ProductSettings(folder).Setting.IvantiToday);
        }

        [Fact]
        public void CommandLineWithoutParametersHasAnEmptyParameterString()
        {
            Assert.Equal(string.Empty, new CommandLine(string.Empty).ParameterString);
        }

        [Fact]
        public void AppPathsEntryWithOnlyAPathValueGivesThatFolder()
        {
            var folder = NewFolder();
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\coretests.exe"))
            {
                // The value name is "path" and the folder has a trailing separator; the lookup
                // returns the folder without it.
                key.SetValue("path", folder + Path.DirectorySeparatorChar);
            }

            Assert.Equal(folder, RegistryUtils.GetInstalledExeLocationFromRegistry("coretests"));
        }

        [Fact]
        public void AppPathsListHoldsTheEntriesOf32BitPrograms()
        {
            var file = Path.Combine(NewFolder(), "coretests32.exe");
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\coretests32.exe"))
            {
                key.SetValue(string.Empty, file);
            }

            // 32-bit entries are read from WOW6432Node; the path is listed in lower case with X64
            // false.
            Assert.Contains(RegistryUtils.GetListOfRegistryAppInfo(), info => info.FilePath == file.ToLower() && !info.X64);
        }

        [Fact]
        public void JobReportsProgressAndItsEnd()
        {
            var job = new JobObject(JobProgress.CreateJobId(EJobType.Download, "prod"));
            var states = new List<int>();
            var completed = new ManualResetEventSlim();
            job.CallbackChange = p => states.Add(p.StateValue);
            job.Completed += p => completed.Set();

            job.UpdateProgress(1, 150, 2);
            Assert.Equal(EJobState.InProgress, job.State);
            // A progress call with 150 reports 100 percent, and the job's ObjectId is the "prod"
            // given to CreateJobId.
            Assert.Equal(100, job.ProgressPercentage);
            Assert.Equal("prod", job.ObjectId);
            Assert.NotNull(job.Begin);

            job.UpdateEndState(canceled: true);
            Assert.True(completed.Wait(5000));
            Assert.True(job.JobEnded());
            Assert.False(job.SuccessfullEnd());
            // The callback sees InProgress and then the cancelled end; a later progress call no
            // longer changes the state.
            Assert.Equal(new[] { (int)EJobState.InProgress, (int)EJobState.Cancelled }, states);
            job.UpdateProgress(2, 50, 2);
            Assert.Equal(EJobState.Canceled, job.State);
        }

        [Fact]
        public void SavedLicenceIsNeverAcceptedWithoutTheKey()
        {
            Assert.Equal(LicenseTypes.Free, new SwuLicenseStatus("swu").LicenseType);

            var persist = new LicensePersist();
            File.Delete(ProductInfo.FullLicenseFilePath);
            persist.SecureSaveLicense(new SwuLicenseStatus("swu") { LicenseType = LicenseTypes.Paid });
            // Saving a licence here writes no file at all.
            Assert.False(File.Exists(ProductInfo.FullLicenseFilePath));

            Directory.CreateDirectory(ProductInfo.FullAppDataPath);
            File.WriteAllText(ProductInfo.FullLicenseFilePath, DateTime.Now.ToString("yyyyMMdd") + "{\"LicenseType\":\"Paid\"}" + new string('A', 43) + "=");
            // A hand-written file with a date prefix, JSON and a padded trailing block is still
            // rejected: reading gives null.
            Assert.Null(persist.SecureReadLicense());
        }

        [Fact]
        public void ProductReadsVersionAndPublisherOfItsBinary()
        {
            var folder = NewFolder();
            // The test assembly is copied in as perl.exe, so version and publisher come from that
            // assembly's metadata.
            File.Copy(typeof(ProductInfo).Assembly.Location, Path.Combine(folder, "perl.exe"));

            // The product is given a2p.exe but reads perl.exe from the same folder, which also
            // becomes its icon path.
            var perl = new ActiveStatePerl(Path.Combine(folder, "a2p.exe"));

            Assert.Equal("2.0.0.0", perl.DisplayVersion);
            Assert.Equal("Dalrotia Operations GmbH", perl.Publisher);
            Assert.Equal(Path.Combine(folder, "perl.exe"), perl.ProductIcon);
        }

        [Fact]
        public void TrackerSendsEventsUnderTheirAnalyticsName()
        {
            var sent = new List<string>();
            var received = new ManualResetEventSlim();
            MixpanelEventTracker.EventTracked += (name, properties) =>
            {
                // Only events carrying a "bundle" property are recorded, and each is recorded as
                // its analytics name plus the machine id.
                if (properties.ContainsKey("bundle")) { sent.Add(name + "/" + properties["distinct_id"]); received.Set(); }
            };

            // The send is asynchronous, so the test waits up to 5 seconds for the tracked event.
            Tracker.Instance.SendEventAsync(EventType.SoftwareUpdateAll, new Dictionary<string, object>());

            Assert.True(received.Wait(5000));
            Assert.Equal(new[] { "Package Update All Clicked/core-tests-machine" }, sent);
        }

        [Fact]
        public void MachineGetsAnABTestGroup()
        {
            // The machine id "core-tests-machine" packs its first four bytes to 1701998435, whose
            // two leading digits (17) fall in group A.
            Assert.Equal(EGroupIdentifierType.GroupA, new GroupingSplitter().Identifier);
        }
    }
}
