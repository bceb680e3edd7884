/*
 * Runs the application scan as a job and serves its results. ScanApplications gathers installed
 * programs through the Inspector, asks the patch engine's assessment for missing patches, applies
 * the findings and fetches install infos for outdated products, then hands the list to
 * Inspector.Store. The list and count methods read Inspector.Collector under the
 * Inspector.scanIsRunning lock, which the update code also takes when it changes stored products.
 * The set of products already known as outdated is taken before the new list is stored, so the
 * diary records only products that became outdated since the last scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.SoftwareUpdater.CommunicationManager.BackendCommunication;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.DiaryStats;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter
{
    public partial class Executer
    {
        /// <summary>
        /// Makes the application scan job; its id is newId when given, else id. The scan's
        /// products replace the last scan when it ends Finished.
        /// </summary>
        public string ScanListOfApplicationsAsync(string id, JobStateChanged progressCallback, bool fromService, int timeoutInSecond, SwuLicenseStatus licStatus, string newId = "", bool fromSpotlight = false)
        {
            // A null or empty newId falls back to id: id "a" with newId "" gives job "a", with
            // newId "b" gives "b". The job is only made here and runs once StartJob queues it; if
            // a job with that id has not ended, the callback joins that job instead.
            return AddJob<List<Product>>(string.IsNullOrEmpty(newId) ? id : newId, progressCallback, timeoutInSecond, fromService, "ScanListOfApplications",
                job => ScanApplications(job, licStatus), fromSpotlight: fromSpotlight);
        }

        /// <summary>
        /// The products of the last scan of the given kind; fromService makes no difference here,
        /// as the scan's products live in this process.
        /// </summary>
        public IEnumerable<Product> ListOfInstalledApplications(EApplicationTypes applicationTypes, bool fromService = false)
        {
            // The same lock guards MarkUpdated and the uninstall path, so the list is not read
            // while those change it.
            lock (Inspector.scanIsRunning)
            {
                var products = Inspector.Collector.Products;
                switch (applicationTypes)
                {
                    case EApplicationTypes.Outdated:
                        return products.Where(p => p.IsOutDated).ToList();
                    case EApplicationTypes.UpdateableApplication:
                        // A null InstallInfos makes the comparison false, so products without
                        // install infos never count as updateable.
                        return products.Where(p => p.IsOutDated && p.InstallInfos?.Count > 0).ToList();
                    case EApplicationTypes.Drivers:
                        // Drivers ignores the scanned product list and takes its entries from
                        // ListOfInstalledDrivers, still inside the lock.
                        return ListOfInstalledDrivers(applicationTypes).ToList();
                    default:
                        // ToList builds a new list inside the lock, so callers enumerate it after
                        // release without touching the stored collection; the Product objects
                        // themselves are shared.
                        return products.ToList();
                }
            }
        }

        /// <summary>
        /// Goes through ListOfInstalledApplications, so the count uses the same filters and lock.
        /// </summary>
        public int CountOfInstalledApplications(EApplicationTypes applicationTypes) => ListOfInstalledApplications(applicationTypes).Count();

        public string ListOfInstalledApplicationsAsync(string id, JobStateChanged progressCallback, EApplicationTypes applicationTypes, bool fromService, int timeoutInSecond)
        {
            // The work ignores its job argument; fromService is passed on but makes no difference
            // to the result.
            return AddJob<List<Product>>(id, progressCallback, timeoutInSecond, fromService, "ListOfInstalledApplications",
                job => ListOfInstalledApplications(applicationTypes, fromService).ToList());
        }

        public string ListOfDiaryEntriesAsync(string id, JobStateChanged progressCallback, int timeoutInSecond)
        {
            // The diary is read on the job's thread when the job runs, not when it is made.
            return AddJob<List<DiaryEntry>>(id, progressCallback, timeoutInSecond, false, "ListOfDiaryEntries", job => new DiaryReader().LoadDiaryEntries());
        }

        /// <summary>
        /// Read without the scan lock.
        /// </summary>
        public LastScanInfo GetLastScanInfo() => Inspector.Collector.ScanInfo;

        /// <summary>
        /// Installed programs from the registry, their missing patches from the patch engine and
        /// the install infos of the outdated ones; the licence status goes with the scan's event.
        /// </summary>
        private List<Product> ScanApplications(ExecuterJob<List<Product>> job, SwuLicenseStatus licStatus)
        {
            RaiseStatus(AppState.Scan);
            // A null licence status is reported as Free.
            Tracker.Instance.SendEventAsync(EventType.ScanStarted, new Dictionary<string, object> { { "LicenseType", (licStatus?.LicenseType ?? LicenseTypes.Free).ToString() } });
            try
            {
                job.Report(EJobState.InProgress, 0, 100);
                // A missing catalog only raises a critical message; the scan still goes on.
                if (!File.Exists(BusinessLayerFactory.GetCatalogPath()))
                {
                    RaiseMessage(EMessageType.CriticalConfigurationError, EMessage.CriticalConfigurationError);
                }

                var products = Inspector.GetInstalledApplications();
                job.Report(EJobState.InProgress, 10, 100);
                var scan = BusinessLayerFactory.GetAssessment(null, false, BusinessLayerFactory.GetTraceFilePath()).StartScan(new[] { SeverityLevelEnum.All }, new[] { SeverityLevelEnum.All });
                if (!string.IsNullOrEmpty(scan.Error))
                {
                    // The error text leaves through the catch below, which raises Error status and
                    // rethrows so the job ends failed.
                    throw new InvalidOperationException(scan.Error);
                }

                // Progress steps are 0, 10, 60 and 90 of 100.
                job.Report(EJobState.InProgress, 60, 100);
                var info = Inspector.ApplyScanResults(products, scan, Metadata());
                var outdated = products.Where(p => p.IsOutDated).ToList();
                new BackendDataManager().FillInstallInfoAll(outdated);
                job.Report(EJobState.InProgress, 90, 100);

                // Keys join UniqueId and NewVersion, so a product stored as outdated at 2.0 and
                // now outdated at 2.1 counts as new and gets a diary entry. The set must be built
                // before Store replaces the list.
                var known = new HashSet<string>(ListOfInstalledApplications(EApplicationTypes.Outdated).Select(p => p.UniqueId + p.NewVersion));
                Inspector.Store(products, info);
                WriteScanDiary(outdated.Where(p => !known.Contains(p.UniqueId + p.NewVersion)).ToList(), outdated.Count);
                // Only a scan that found at least one outdated product raises UpdateFound.
                if (outdated.Count > 0)
                {
                    RaiseMessage(EMessageType.General, EMessage.UpdateFound);
                }

                // GlobalScanDetect is raised on success and failure alike; only success goes on to
                // Ready.
                RaiseStatus(AppState.GlobalScanDetect);
                RaiseStatus(AppState.Ready);
                return products;
            }
            catch (Exception e)
            {
                // A failed or cancelled scan has ended too: the launcher's scan action is usable again.
                RaiseStatus(AppState.GlobalScanDetect);
                // Cancellation ends the job without an Error status.
                if (!(e is OperationCanceledException))
                {
                    RaiseStatus(AppState.Error, e.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Each product found outdated since the last scan, then the count of outdated products
        /// (or that all are up to date).
        /// </summary>
        private void WriteScanDiary(List<Product> newlyOutdated, int outdatedCount)
        {
            // Only products absent from the previous outdated set get an entry.
            foreach (var product in newlyOutdated)
            {
                Diary.AddProductOutdatedEntry(product.DisplayName, product.DisplayVersion, product.NewVersion, product.NameAndArchitecture);
            }

            // The summary uses the full outdated count, not just the newly found ones; zero writes
            // the all-up-to-date entry.
            if (outdatedCount > 0)
            {
                Diary.AddProductsOutdatedCount(outdatedCount.ToString(), outdatedCount);
            }
            else
            {
                Diary.AddAllUptodateEntry();
            }
        }
    }
}
