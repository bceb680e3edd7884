/*
 * Drives the shared executer singleton through its job queue against a zipped patch catalog and
 * fake uninstall entries under HKLM. Each test that scans first writes the catalog, which also
 * replaces the factory's cached assessment through reflection. It then adds registry entries with
 * unique names, builds a job whose builder returns an id, and lets Run start that job and block
 * until a progress callback reports its end. The constructor wires the metadata factory and a
 * recording diary proxy and starts the queue consumer. Dispose removes the keys, the catalog, the
 * downloaded package and the temporary folder, because the catalog and package paths are shared by
 * all tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.DiaryStats;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer;
using Microsoft.Win32;
using Xunit;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter.Tests
{
    /// <summary>
    /// Each test writes a catalog (format: stubs/ST.Engines.Metadata/MetadataExporter.cs), uninstall
    /// entries, and hands the patch engine (the factory's cached assessment, the executer's metadata) a licence code of its own.
    /// </summary>
    public class ExecuterTests : IDisposable
    {
        /// <summary>
        /// One licence code feeds both the metadata factory and the cached assessment. Patch is the
        /// uid of the Acme patch, which comes back as an install info's PackageId.
        /// </summary>
        private const string Licence = "test-licence", Patch = "6f1c7a52-0000-4000-8000-0000000000a1";
        /// <summary>
        /// A path relative to HKLM; the keys list stores this prefix plus the generated name, and
        /// both Dispose and the Listed filter rely on that form.
        /// </summary>
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "executer-tests-" + Guid.NewGuid());
        private readonly List<string> keys = new List<string>();
        private readonly DiaryRecorder diary = new DiaryRecorder();
        /// <summary>
        /// The singleton keeps state from one test to the next, which is why queue behaviour is
        /// tested on a separate new Executer.
        /// </summary>
        private readonly Executer executer = Executer.Instance;

        public ExecuterTests()
        {
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(ProductInfo.ShavlikPatchesPath); // and the catalog's folder above it
            // Metadata is a factory delegate, so every use builds a fresh metadata object bound to
            // the test licence.
            executer.Metadata = () => new IvantiMetadata(Licence);
            // The transparent proxy implements IDiaryWriter and routes every call into
            // DiaryRecorder.Invoke, where the call is recorded.
            executer.Diary = (IDiaryWriter)diary.GetTransparentProxy();
            // StartJob only queues a job; this consumer is what runs it. Without it, Run would
            // wait its full 30 seconds and fail.
            executer.StartJobQueueConsumer();
        }

        public void Dispose()
        {
            // The factory's metadata manager and scanner are disposed only when a catalog exists,
            // that is, after a test that called WriteCatalog.
            if (File.Exists(ProductInfo.ShavlikCatalogPath))
            {
                BusinessLayerFactory.DisposeMetadataManagerandPatchScanner();
            }

            // The false argument ignores keys that are already gone. The list also holds the
            // driver class key from the driver test.
            keys.ForEach(k => Registry.LocalMachine.DeleteSubKeyTree(k, false));
            File.Delete(ProductInfo.ShavlikCatalogPath);
            // The downloaded copy in the shared patches folder is deleted so that the next
            // download test starts without it.
            File.Delete(Path.Combine(ProductInfo.ShavlikPatchesPath, "acme-1.2.sh"));
            Directory.Delete(dir, true);
        }

        /// <summary>Catalog with product "Acme Tool" (fixed in 1.2) and "Foo Tool" (fixed in 2.0); the installer is served from dir.</summary>
        private void WriteCatalog(string installer = "acme patch")
        {
            // The same bytes are served from dir and hashed into the catalog, so size and sha256
            // match until a test overwrites the served file.
            var bytes = Encoding.UTF8.GetBytes(installer);
            File.WriteAllBytes(Path.Combine(dir, "acme-1.2.sh"), bytes);
            // For example, Product(4, "Acme Tool") gives name 'Acme Tool 1' and searchCriteria
            // 'Acme Tool'.
            string Product(int id, string name) => $"<product id='{id}' name='{name} 1' searchCriteria='{name}'/>";
            // Product 4 gets a patch to 1.2 with a download and severity 2. Product 5 gets a patch
            // to 2.0 without one, which the driver test and the list-filter test compare against.
            var xml = "<catalog version='2.0.1' built='2024-05-01'><products><vendor id='1' name='Acme'><family id='2' name='Tools'><version id='3' name='1.x'>" +
                      Product(4, "Acme Tool") + Product(5, "Foo Tool") + "</version></family></vendor></products><bulletins/><patches>" +
                      $"<patch uid='{Patch}' product='4' name='Acme Tool 1.2' kb='Q12' severity='2' fixedVersion='1.2' released='2024-01-01'>" +
                      $"<download lang='1033' file='acme-1.2.sh' url='{new Uri(Path.Combine(dir, "acme-1.2.sh"))}' size='{bytes.Length}' method='1' sha256='{Hash(bytes)}'/></patch>" +
                      "<patch uid='6f1c7a52-0000-4000-8000-0000000000a2' product='5' name='Foo Tool 2.0' kb='Q20' fixedVersion='2.0' released='2024-01-01'/></patches></catalog>";
            // ZipFile.Open in Create mode uses FileMode.CreateNew and throws on an existing file,
            // so this works only because Dispose deletes the catalog.
            using (var zip = ZipFile.Open(ProductInfo.ShavlikCatalogPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("catalog.xml").Open()))
            {
                writer.Write(xml);
            }

            // The factory's cached assessment, which the executer and BackendDataManager share.
            typeof(BusinessLayerFactory).GetField("ivantiAssessment", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new IvantiAssessment(Licence, ProductInfo.ShavlikCatalogPath, null, false, null));
        }

        /// <summary>
        /// BitConverter gives upper-case hex pairs joined by '-'; removing the dashes leaves a
        /// 64-character digest string.
        /// </summary>
        private static string Hash(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

        /// <summary>
        /// The packages are shell scripts, and they must carry the execute bit before an install
        /// job can run them.
        /// </summary>
        private static void MakeExecutable(string path) => Process.Start("chmod", $"+x \"{path}\"").WaitForExit();

        /// <summary>
        /// Needs WriteCatalog first. Version 1.0 is below the catalog's 1.2, so the scanned product
        /// lands in the outdated list.
        /// </summary>
        private Product ScannedAcme()
        {
            var acme = AddUninstallEntry("Acme Tool 1", "1.0");
            Assert.True(Scan().SuccessfullEnd());
            return executer.ListOfInstalledApplications(EApplicationTypes.Outdated).Single(p => p.Guid == acme);
        }

        private string AddUninstallEntry(string displayName, string version, params (string Name, string Value)[] values)
        {
            // The generated name is returned and later compared with Product.Guid, so a scanned
            // entry's Guid is its key name.
            var name = "executertest" + Guid.NewGuid(); // lower case: Mono's registry gives key names so
            keys.Add(Uninstall + name);
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + name))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                // Extra values such as UninstallString are written as plain string values next to
                // the name and version.
                foreach (var (valueName, value) in values)
                {
                    key.SetValue(valueName, value);
                }
            }

            return name;
        }

        /// <summary>Starts the job and waits for its end, giving the ended progress.</summary>
        private static IJobProgress Run(Func<JobStateChanged, string> makeJob)
        {
            IJobProgress end = null;
            var ended = new ManualResetEventSlim();
            // Only the ending progress is stored; end is assigned before Set, so it is filled once
            // Wait returns true.
            var id = makeJob(p => { if (JobObject.JobEnded(p.StateValue)) { end = p; ended.Set(); } });
            // StartJob only queues the job; the assertion requires that the queue accepts the id.
            Assert.True(Executer.Instance.StartJob(id));
            // Wait returns false after 30 seconds, which fails the test instead of letting it
            // hang.
            Assert.True(ended.Wait(30000));
            return end;
        }

        private IJobProgress Scan() => Run(cb => executer.ScanListOfApplicationsAsync("#Scan#", cb, true, -1, new SwuLicenseStatus("swu")));

        [Fact]
        public void ScanJobListsTheOutdatedProductWithItsMissingPatch()
        {
            WriteCatalog();
            var acme = AddUninstallEntry("Acme Tool 1", "1.0.3");
            // The time is taken before the scan, so the later check proves this scan stamped the
            // last scan time.
            var before = DateTime.UtcNow;
            var end = Scan();

            Assert.True(end.SuccessfullEnd(), end.ErrorMessage);
            var product = executer.ListOfInstalledApplications(EApplicationTypes.Outdated).Single(p => p.Guid == acme);
            // The installed version 1.0.3 is below fixedVersion 1.2, so the product gets
            // NewVersion "1.2", the patch's severity 2 and the NeedUpgrade group.
            Assert.Equal(("1.2", 2, ProductsGroup.NeedUpgrade), (product.NewVersion, product.MaxSeverity, product.Group));
            var install = Assert.Single(product.InstallInfos);
            // InstallParameter carries the download's file name, and PackageId carries the patch
            // uid.
            Assert.Equal((Patch, "acme-1.2.sh"), (install.PackageId, install.InstallParameter));
            Assert.True(executer.GetLastScanInfo().LastScanTime >= before);
            // The recorder joins the arguments with '|': display name, installed version, new
            // version, and the name with an architecture suffix.
            Assert.Contains(diary.Calls, c => c == "AddProductOutdatedEntry:Acme Tool 1|1.0.3|1.2|Acme Tool 1 (x64)");
        }

        [Fact]
        public void ListsAreFilteredByApplicationType()
        {
            WriteCatalog();
            var acme = AddUninstallEntry("Acme Tool 1", "1.0");
            var foo = AddUninstallEntry("Foo Tool 1", "2.0");
            // Foo at 2.0 already equals its patch's fixedVersion, and "Other Program" has no
            // catalog product, so only Acme should count as outdated.
            var other = AddUninstallEntry("Other Program", "1.0");
            Assert.True(Scan().SuccessfullEnd());

            // The filter keeps only this test's keys, because the registry may list other
            // installed programs. Ordering lets the lists compare as sets.
            string[] Listed(EApplicationTypes type) => executer.ListOfInstalledApplications(type).Select(p => p.Guid).Where(g => keys.Contains(Uninstall + g)).OrderBy(g => g).ToArray();
            Assert.Equal(new[] { acme, foo, other }.OrderBy(g => g), Listed(EApplicationTypes.Applications));
            Assert.Equal(new[] { acme }, Listed(EApplicationTypes.Outdated));
            Assert.Equal(new[] { acme }, Listed(EApplicationTypes.UpdateableApplication));
            var info = executer.GetLastScanInfo();
            // Unsupported products are the installed ones minus the managed ones, as counted by
            // the same scan.
            Assert.Equal(info.CountOfInstalledApplications - info.CountOfManagedProducts, info.CountOfUnsupportedProducts);
        }

        [Fact]
        public void QueuedJobIsCancelled()
        {
            // A new instance whose consumer has not started yet, so the job stays queued while it
            // is cancelled.
            var queued = new Executer();
            var states = new List<int>();
            var id = queued.ScanListOfApplicationsAsync(null, p => states.Add(p.StateValue), true, -1, new SwuLicenseStatus("swu"));
            Assert.True(queued.StartJob(id));
            Assert.True(queued.CancelJob(id));
            queued.StartJobQueueConsumer();
            // Nothing signals the handling of a cancelled queued job, so a fixed pause gives the
            // consumer time to drain it.
            Thread.Sleep(500);

            // The job never ran, so the callback saw exactly one state, Canceled, and no progress
            // states.
            Assert.Equal(new[] { (int)EJobState.Canceled }, states);
            Assert.False(queued.StartJob(id));
            Assert.Null(queued.GetJob(id).SerializedResult);
        }

        [Fact]
        public void DiaryIsReadBackFromItsFile()
        {
            var file = Path.Combine(dir, "diary.json");
            string Line(DiaryEntryType type) => Helper.SerializeObject(new DiaryEntryRaw { EntryDateTime = DateTime.UtcNow, EntryType = type, Product = "Acme" });
            // Two outdated entries, one updated entry and one line that isn't JSON; the reader is
            // expected to skip the last line.
            File.WriteAllLines(file, new[] { Line(DiaryEntryType.ProductOutdated), Line(DiaryEntryType.ProductOutdated), Line(DiaryEntryType.ProductUpdated), "not json" });

            Assert.Equal(3, new DiaryReader().LoadDiaryEntries(file).Count(e => e.Product == "Acme"));
            var summary = new DiarySummary(file);
            Assert.Equal((2, 1), (summary.TotalOutdatedAppDetections, summary.TotalUpdatedAppDetections));

            // A single entry whose Product holds markup makes the reader return nothing and delete
            // the whole file.
            File.AppendAllText(file, "{\"Product\":\"<script>\"}\n");
            Assert.Empty(new DiaryReader().LoadDiaryEntries(file));
            Assert.False(File.Exists(file));

            // A flagged file that can't be deleted (immutable: access denied even to root) yields nothing too.
            File.WriteAllLines(file, new[] { Line(DiaryEntryType.ProductUpdated), "{\"Product\":\"<script>\"}" });
            // chattr +i makes the file immutable. The finally block clears the flag so that
            // Dispose can delete the folder.
            Process.Start("chattr", $"+i {file}").WaitForExit();
            try
            {
                Assert.Empty(new DiaryReader().LoadDiaryEntries(file));
            }
            finally
            {
                Process.Start("chattr", $"-i {file}").WaitForExit();
            }
        }

        [Fact]
        public void DownloadedPackageIsCheckedAndInstalled()
        {
            var script = $"#!/bin/sh\ntouch '{dir}/installed'\n";
            WriteCatalog(script);
            var product = ScannedAcme();
            var patch = Path.Combine(ProductInfo.ShavlikPatchesPath, "acme-1.2.sh");
            // Any copy left in the patches folder is removed, so the outcome depends only on this
            // download.
            File.Delete(patch);
            // The served bytes no longer match the catalog's sha256 and size. The job must end in
            // Error and leave no package behind.
            File.WriteAllText(Path.Combine(dir, "acme-1.2.sh"), "tampered");
            Assert.Equal((int)EJobState.Error, Run(cb => executer.DownloadProductAsync(null, cb, product, null, true, -1)).StateValue);
            Assert.False(File.Exists(patch));

            // With the original script served again, the hash matches, and the package is stored
            // with exactly these contents.
            File.WriteAllText(Path.Combine(dir, "acme-1.2.sh"), script);
            Assert.True(Run(cb => executer.DownloadProductAsync(null, cb, product, null, true, -1)).SuccessfullEnd());
            Assert.Equal(script, File.ReadAllText(patch));

            // The install step runs the package itself, which here only touches the "installed"
            // marker in dir.
            MakeExecutable(patch);
            var changes = new List<ProductEventArg>();
            EventHandler<ProductEventArg> changed = (sender, e) => changes.Add(e);
            executer.ProductChanged += changed;
            var end = Run(cb => executer.DownloadProductAndInstallAsync(null, cb, product));
            executer.ProductChanged -= changed;

            Assert.True(end.SuccessfullEnd(), end.ErrorMessage);
            Assert.True(File.Exists(Path.Combine(dir, "installed")));
            // One ProductChanged event is raised for the combined download and install.
            Assert.Equal(EProductChangeState.UpdatedAndInstalled, Assert.Single(changes).ChangeState);
            Assert.DoesNotContain(executer.ListOfInstalledApplications(EApplicationTypes.Outdated), p => p.Guid == product.Guid);
            // After the update, the new version 1.2 comes before the old version 1.0 in the
            // recorded arguments.
            Assert.Contains("AddProductUpdatedEntry:Acme Tool 1|1.2|1.0|Acme Tool 1 (x64)", diary.Calls);
        }

        [Fact]
        public void FailingPackageFailsTheJobThatHeldTheBusyFlag()
        {
            // The package waits for the test to see the program busy.
            var go = Path.Combine(dir, "go");
            // The script blocks until the go file appears and then exits with code 5, which the
            // job must report as its ErrorId.
            WriteCatalog($"#!/bin/sh\nwhile [ ! -f '{go}' ]; do sleep 0.1; done\nexit 5\n");
            var product = ScannedAcme();
            var patch = Path.Combine(ProductInfo.ShavlikPatchesPath, "acme-1.2.sh");
            // The package is placed directly in the patches folder, so the install job has nothing
            // to download.
            File.Copy(Path.Combine(dir, "acme-1.2.sh"), patch, true);
            MakeExecutable(patch);

            // This polls every 100 ms for at most 300 rounds, about 30 seconds, for the busy flag.
            // It then records the flag and releases the script.
            var busyWhileRunning = Task.Run(() =>
            {
                for (var i = 0; i < 300 && !GlobalSemaphoreHelper.IsBusy(); i++)
                {
                    Thread.Sleep(100);
                }

                var busy = GlobalSemaphoreHelper.IsBusy();
                File.WriteAllText(go, "");
                return busy;
            });
            var end = Run(cb => executer.InstallProductAsync(null, cb, product, true, true, -1));
            Assert.True(busyWhileRunning.Result);
            // The flag must be cleared again after the failed install.
            Assert.False(GlobalSemaphoreHelper.IsBusy());
            Assert.Equal(((int)EJobState.Error, 5), (end.StateValue, end.ErrorId));
            // A failed install leaves the product in the outdated list.
            Assert.Contains(executer.ListOfInstalledApplications(EApplicationTypes.Outdated), p => p.Guid == product.Guid);
        }

        [Fact]
        public void UninstallRunsTheProductsUninstallCommand()
        {
            var script = Path.Combine(dir, "uninstall.sh");
            // The script writes its first argument to the "uninstalled" file, so the test can
            // check the arguments that were passed.
            File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{dir}/uninstalled'\n");
            MakeExecutable(script);
            var name = AddUninstallEntry("Acme Tool 1", "1.0", ("UninstallString", script + " --all"));
            // The product is built by hand, so no catalog or scan is needed; Guid and UniqueId
            // both equal the uninstall key name.
            var product = new Product { UniqueId = name, Guid = name, DisplayName = "Acme Tool 1", DisplayVersion = "1.0" };

            Assert.True(Run(cb => executer.ChangeProductAsync(null, cb, product, EProductModficationType.Deinstallation, false, true, -1)).SuccessfullEnd());
            // "--all" came from the UninstallString after the script path, which shows the command
            // was split into program and arguments.
            Assert.Equal("--all", File.ReadAllText(Path.Combine(dir, "uninstalled")).Trim());
            Assert.Contains(diary.Calls, c => c.StartsWith("AddProductUninstalledEntry:Acme Tool 1|1.0"));
        }

        [Fact]
        public void DriverScanFindsANewerDriverInTheCatalog()
        {
            WriteCatalog();
            // A random class GUID keeps the key apart from the machine's real device classes, and
            // listing it in keys lets Dispose remove the whole tree.
            var classKey = @"SYSTEM\CurrentControlSet\Control\Class\{" + Guid.NewGuid() + "}";
            keys.Add(classKey);
            using (var key = Registry.LocalMachine.CreateSubKey(classKey + @"\0000"))
            {
                key.SetValue("DriverDesc", "Foo Tool Driver");
                key.SetValue("DriverVersion", "1.5.0.0");
            }

            // CreateSubKey opens the class key created above with its 0000 subkey, and puts Class
            // on the class key itself.
            using (var key = Registry.LocalMachine.CreateSubKey(classKey))
            {
                key.SetValue("Class", "Net");
            }

            Assert.True(Run(cb => executer.ScanInstalledDriversAsync(null, cb, true, -1)).SuccessfullEnd());
            var driver = executer.ListOfInstalledDrivers(EApplicationTypes.Outdated).Single(d => d.DisplayName == "Foo Tool Driver");
            Assert.Equal(("Net", "1.5.0.0", "2.0"), (driver.DriverClass, driver.DisplayVersion, driver.NewVersion));
        }

        [Fact]
        public void ConfigurationDownloadStoresAChangedComponent()
        {
            // STDeploy.exe is listed last, so files.Last() is the component that the manifest
            // changes.
            var files = new[] { "7z.dll", "cl5.exe", "SafeReboot.exe", "SafeReboot64.exe", "STDeploy.exe" }.Select(n => Path.Combine(ProductInfo.ShavlikFolderPath, n)).ToList();
            WriteCatalog();
            files.ForEach(f => File.WriteAllText(f, "old"));
            var deploy = Encoding.UTF8.GetBytes("new deploy");
            File.WriteAllBytes(Path.Combine(dir, "STDeploy.exe"), deploy);
            // The manifest lists only STDEPLOY, with the hash and size of the new bytes; the other
            // components stay at "old".
            File.WriteAllText(Path.Combine(dir, "manifest.xml"), $"<manifest><component id='STDEPLOY' name='STDeploy.exe' sha256='{Hash(deploy)}' size='{deploy.Length}' uri='{new Uri(Path.Combine(dir, "STDeploy.exe"))}'/></manifest>");
            // The setting is written in the 32-bit registry view.
            var settings = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Dalrotia\SoftwareUpdater");
            settings.SetValue("PatchManifestUrl", new Uri(Path.Combine(dir, "manifest.xml")).ToString());
            LicenseInformationSingleton.Instance.LicenseStatus = new SwuLicenseStatus("swu"); // as the service sets it first
            try
            {
                Assert.True(executer.DownloadConfigFile(true));
                Assert.Equal(deploy, File.ReadAllBytes(files.Last()));
                // The second call finds STDeploy.exe already matching the manifest, so it reports
                // that nothing changed.
                Assert.False(executer.DownloadConfigFile(true));
            }
            finally
            {
                settings.DeleteValue("PatchManifestUrl");
                // The manifest file that the download stores is deleted together with the
                // component files.
                files.Add(ProductInfo.ShavlikManifestPath);
                files.ForEach(File.Delete);
            }
        }

        /// <summary>Records the diary entries a job adds, as "method:arg|arg".</summary>
        private class DiaryRecorder : RealProxy
        {
            /// <summary>
            /// Jobs call the diary on the consumer's thread, so additions are made under a lock on
            /// this list.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public DiaryRecorder() : base(typeof(IDiaryWriter))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                lock (Calls)
                {
                    Calls.Add(call.MethodName + ":" + string.Join("|", call.InArgs));
                }

                // A ReturnMessage with a null return value and no out arguments ends each call
                // without doing anything else.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
