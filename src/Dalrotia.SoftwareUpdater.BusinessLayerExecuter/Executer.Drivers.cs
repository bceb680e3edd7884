using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.SoftwareUpdater.CommunicationManager.BackendCommunication;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Microsoft.Win32;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter
{
    public partial class Executer
    {
        /// <summary>
        /// The drivers of the last driver scan.
        /// </summary>
        private List<Product> drivers = new List<Product>();

        public IEnumerable<Product> ListOfInstalledDrivers(EApplicationTypes applicationTypes)
        {
            lock (Inspector.scanIsRunning)
            {
                return drivers.Where(d => applicationTypes != EApplicationTypes.Outdated || d.IsOutDated).ToList();
            }
        }

        public string ListOfInstalledDriversAsync(string id, JobStateChanged progressCallback, EApplicationTypes applicationTypes, bool fromService, int timeoutInSecond)
        {
            return AddJob<List<Product>>(id, progressCallback, timeoutInSecond, fromService, "ListOfInstalledDrivers", job => ListOfInstalledDrivers(applicationTypes).ToList());
        }

        /// <summary>
        /// The installed drivers from the registry, matched like applications against the patch
        /// catalog: a driver with a newer version there is outdated and gets its install infos.
        /// </summary>
        public string ScanInstalledDriversAsync(string id, JobStateChanged progressCallback, bool fromService, int timeoutInSecond)
        {
            return AddJob<List<Product>>(id, progressCallback, timeoutInSecond, fromService, "ScanInstalledDrivers", job =>
            {
                try
                {
                    job.Report(EJobState.InProgress, 0, 3);
                    var found = Inspector.GetInstalledDrivers();
                    var scan = BusinessLayerFactory.GetAssessment(null, false, BusinessLayerFactory.GetTraceFilePath()).StartScan(new[] { SeverityLevelEnum.All }, new[] { SeverityLevelEnum.All });
                    if (!string.IsNullOrEmpty(scan.Error))
                    {
                        throw new InvalidOperationException(scan.Error);
                    }

                    job.Report(EJobState.InProgress, 1, 3);
                    Inspector.ApplyScanResults(found, scan, Metadata());
                    var outdated = found.Where(d => d.IsOutDated).ToList();
                    new BackendDataManager().FillInstallInfoAll(outdated);
                    lock (Inspector.scanIsRunning)
                    {
                        drivers = found;
                    }

                    outdated.ForEach(d => Diary.AddDriverOutdatedEntry(d.DisplayName, d.DisplayVersion, d.NewVersion, d.NameAndArchitecture));
                    Diary.AddDriversOutdatedCount(outdated.Count.ToString(), outdated.Count);
                    return found;
                }
                finally
                {
                    // The scan has ended: the launcher's scan action is usable again.
                    RaiseStatus(AppState.GlobalScanDetect);
                }
            });
        }

        /// <summary>
        /// Updates the drivers like products; the result names the devices updated.
        /// </summary>
        public string UpdateDriversAsync(string id, JobStateChanged progressCallback, List<Product> drivers, bool silent, bool fromService, int timeoutInSecond)
        {
            return AddJob<DriverUpdateResultInfo>(id, progressCallback, timeoutInSecond, fromService, "UpdateDrivers", job => WhileBusy(() =>
            {
                UpdateAll(job, drivers, silent, out var updated, true);
                return new DriverUpdateResultInfo { DeviceIds = updated.ToArray() };
            }), EJobType.DownloadAndInstall, true);
        }

        /// <summary>
        /// Brings the patch engine's files in step with the manifest (at most twice a day unless
        /// forced); true when a new file is stored. The manifest's address can be set under
        /// HKLM\Software\Dalrotia\SoftwareUpdater, value PatchManifestUrl.
        /// </summary>
        public bool DownloadConfigFile(bool force)
        {
            Func<string[]> files = () => Directory.Exists(ProductInfo.ShavlikFolderPath)
                ? Directory.GetFiles(ProductInfo.ShavlikFolderPath).Where(f => f != ProductInfo.ShavlikManifestPath && !f.EndsWith("-tmp")).Select(f => f + File.GetLastWriteTimeUtc(f).Ticks).ToArray()
                : new string[0];
            var before = files();
            string url;
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
            {
                url = key?.GetValue("PatchManifestUrl") as string;
            }

            var stored = WhileBusy(() => new BackendDataManager(url).UpdateConfiguration(force)) && !files().All(before.Contains);
            if (stored)
            {
                // The engine keeps the catalog it read; the next scan reads the new one.
                BusinessLayerFactory.DisposeMetadataManagerandPatchScanner();
            }

            return stored;
        }
    }
}
