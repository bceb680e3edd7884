/*
 * Keeps the local patch catalog and related component files in sync with a remote manifest, checks
 * their signatures, and turns per-product scan results into install entries for missing patches.
 * UpdateConfiguration downloads the manifest, reads its components and starts one background task
 * per out-of-date component: either a full download into a "-tmp" file, or a set of delta
 * downloads that the manifest handler merges. Every task reports into a shared
 * ConcurrentBag<bool>, and a single false there marks the whole update as failed. The
 * FillInstallInfo family deserializes each product's stored scan JSON and asks the packaging layer
 * for download details of up to 20 missing patches; the Validate methods later check that those
 * downloaded files exist and carry valid signatures. Calls to the remote content are capped per
 * day through counters kept in product settings, unless a download is enforced.
 */
using Dalrotia.Acp;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Communication;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Dalrotia.SoftwareUpdater.CommunicationManager.BackendCommunication
{
    /// <summary>
    /// Instances capture the settings object and today's date once, at construction, so a
    /// long-lived instance keeps comparing against the day it was created. Static members work on
    /// the catalog without any instance state.
    /// </summary>
    public class BackendDataManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cap on the missing patches turned into install entries per product, in both
        /// FillInstallInfo overloads.
        /// </summary>
        private static readonly int MaxPatchesPerApplication = 20;
        /// <summary>
        /// Once the saved counter reaches this value on the same day, further non-enforced updates
        /// are skipped.
        /// </summary>
        private const int MaxIvantiCallPerDay = 2;
        /// <summary>
        /// Date text in dd.MM.yyyy form with invariant culture, compared as a plain string against
        /// the saved last-call date.
        /// </summary>
        private readonly string _today;
        private readonly ProductSettingsEntity _settings;

        /// <summary>
        /// Manifest location used by CreateManifestResult; the constructor replaces it only when
        /// given a non-blank value.
        /// </summary>
        private readonly string _shavlikurl =
            "https://content.ivanti.com/data/oem/Dalrotia/data/93/manifest/partner.manifest.xml";

        public BackendDataManager(string newShavlikurl = null)
        {
            if (!string.IsNullOrWhiteSpace(newShavlikurl))
                _shavlikurl = newShavlikurl;

            // Falls back to default settings when none are loaded, so _settings is never null
            // afterwards.
            _settings = ProductSettingsInstance.Setting ?? new ProductSettingsEntity();
            _today = DateTime.Today.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Returns true only when the catalog exists and its signature check for the
        /// WINDOWSPATCHDATA component succeeds. Every failure is raised as an exception into the
        /// shared catch, so all of them end the same way: log, delete the catalog file, return
        /// false.
        /// </summary>
        public static bool CheckConfigFile()
        {
            try
            {
                if (!File.Exists(BusinessLayerFactory.GetCatalogPath()))
                {
                    throw new InvalidDataException(string.Format("File not found: {0}", BusinessLayerFactory.GetCatalogPath()));
                }

                var validationResult =
                    BusinessLayerFactory.GetManifest()
                        .CheckComponentSignature("WINDOWSPATCHDATA", BusinessLayerFactory.GetCatalogPath());

                if (validationResult == null)
                {
                    throw new InvalidDataException(string.Format("Failed to validate file: {0}", BusinessLayerFactory.GetCatalogPath()));
                }

                if (!string.IsNullOrWhiteSpace(validationResult.Error))
                {
                    throw new InvalidDataException(string.Format("Failed to validate file {0}. Error: {1}",
                        BusinessLayerFactory.GetCatalogPath(), validationResult.Error));
                }

                if (validationResult.Component == null)
                {
                    throw new InvalidDataException(string.Format("Failed to validate file {0}. Error: component not found",
                        BusinessLayerFactory.GetCatalogPath()));
                }

                if (!validationResult.Component.Status)
                {
                    throw new InvalidDataException(string.Format("Invalid file {0}.", BusinessLayerFactory.GetCatalogPath()));
                }

                // Returning here skips the deletion below, which runs only after a failed check.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            try
            {
                // A catalog that failed any check is removed. File.Delete does not throw for a
                // path that does not exist, so the missing-file case also ends quietly here.
                File.Delete(BusinessLayerFactory.GetCatalogPath());
            }
            catch (Exception)
            {
                Logger.Error("Failed to delete corrupt catalog: {0}", BusinessLayerFactory.GetCatalogPath());
            }

            return false;
        }

        /// <summary>
        /// Uses a throwaway instance only to reach the private ReadCatalogDetails. That method logs
        /// and reports its own failures and returns null, so nothing is logged here in that case.
        /// </summary>
        public static void LogCatalogDetails()
        {
            var backendDataManager = new BackendDataManager();
            var catalogDetails = backendDataManager.ReadCatalogDetails(BusinessLayerFactory.GetCatalogPath());
            if (catalogDetails != null)
            {
                Logger.Info("Catalog release details: [version : {0}] [built date : {1}]",
                    catalogDetails.CatalogVersion,
                    catalogDetails.BuiltDateString);
            }
        }

        public static void LogCatalogDetailsAsync()
        {
            try
            {
                // The task is not awaited, so the method returns before the catalog is read; the
                // catch covers only the scheduling of the task.
                Task.Run(() => LogCatalogDetails());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Uncached lookup for one product. Errors are logged, not thrown, and the product's
        /// InstallInfos are appended to rather than cleared first.
        /// </summary>
        public void FillInstallInfo(Product product)
        {
            if (product == null)
            {
                return;
            }

            try
            {
                var packagingHandler = BusinessLayerFactory.GetPackaging();
                FillInstallInfo(packagingHandler, product);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Batch form. It gathers the patch ids and regions of every product into two parallel
        /// arrays, and has the packaging layer prepare cached download information for all of them
        /// in one call. It then fills each product from that cache through the returned handle and
        /// releases the handle at the end. Unlike the per-product pass, this gathering step does
        /// not stop at MaxPatchesPerApplication.
        /// </summary>
        public void FillInstallInfoAll(List<Product> productsList)
        {
            var packageIds = new List<string>();
            var regions = new List<int>();
            var jsonSerializer = new JavaScriptSerializer();

            foreach (var product in productsList)
            {
                // A product without scan results is left for the second pass to skip.
                if (string.IsNullOrWhiteSpace(product.ShavlikInformationJsonSerialized))
                {
                    continue;
                }
                var scanResults = jsonSerializer.Deserialize<ProductScanResult>(product.ShavlikInformationJsonSerialized);
                // Null patches are left out, and id and region are added together, so index i of
                // packageIds and regions always belongs to the same patch.
                if (scanResults?.MissingPatches != null)
                {
                    foreach (var missingPatch in scanResults.MissingPatches)
                    {
                        if (missingPatch != null)
                        {
                            packageIds.Add(missingPatch.PatchId.ToString());
                            regions.Add(missingPatch.Region);
                        }
                    }
                }
            }

            IPackaging packagingHandler = BusinessLayerFactory.GetPackaging();
            var ptr = packagingHandler.InitCachedDownloadInformation(packageIds.Count, packageIds.ToArray(), regions.ToArray());

            foreach (var product in productsList)
            {
                FillInstallInfo(packagingHandler, product, ptr);
            }

            // The handle must stay valid through the loop above; it is released only after every
            // product has been filled.
            packagingHandler.ReleasePackager(ptr);
        }

        /// <summary>
        /// Same lookup as FillInstallInfo(Product), but returns the product; a null product gives
        /// null.
        /// </summary>
        public Product GetCurrentProductVersions(Product product)
        {
            if (product == null)
            {
                return null;
            }

            try
            {
                var packagingHandler = BusinessLayerFactory.GetPackaging();
                FillInstallInfo(packagingHandler, product);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return product;
        }

        /// <summary>
        /// Null or empty input gives null rather than an empty list. One packaging handler serves
        /// the whole list. Each product's own failures are caught inside FillInstallInfo, so the
        /// outer catch only sees failures in getting the handler.
        /// </summary>
        public List<Product> GetCurrentProductVersions(List<Product> productsList)
        {
            if (productsList == null || productsList.Count == 0)
            {
                return null;
            }
            try
            {
                var packagingHandler = BusinessLayerFactory.GetPackaging();
                foreach (var product in productsList)
                {
                    FillInstallInfo(packagingHandler, product);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return productsList;
        }

        /// <summary>
        /// Returns false at once when there is no network. When the daily limit is reached it
        /// returns true without contacting the server, so a skipped run looks the same as a
        /// successful one. Otherwise the result is true only when no task or step added false to
        /// the bag and all dependency files exist. On failure, the collected short messages are
        /// sent as a ConfigurationUpdates event.
        /// </summary>
        public bool UpdateConfiguration(bool enforceDownload)
        {
            // Shared with every background task started below, hence a thread-safe collection;
            // only the presence of a false value is ever checked.
            var success = new ConcurrentBag<bool>();
            var listOfLogMessages = new StringBuilder("ManiSync - ");

            if (!CheckNetworkAvailable())
            {
                return false;
            }

            // Runs after the network check, so an offline run does not count against the daily
            // limit.
            if (CheckIvantiPingsPerDayLimit(enforceDownload))
            {
                return true;
            }

            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                CreateManifestResult(out var manifesHandler, out var manifestReadResult);
                // A null result, or one with an error text, skips the component loop and is
                // reported by LogWhyManifestIsUnavailable.
                if (manifestReadResult != null && string.IsNullOrWhiteSpace(manifestReadResult.Error))
                {
                    var workers = new List<Task>();

                    foreach (var component in manifestReadResult.Components)
                    {
                        var pathTolocalFile = Path.Combine(ProductInfo.ShavlikFolderPath, component.ComponentName);
                        var tmpLocalPath = pathTolocalFile + "-tmp";
                        // A leftover temporary file, such as one kept when ReplaceFile declined a
                        // catalog, is removed before each component is considered.
                        DeleteFileIfExists(tmpLocalPath);
                        if (CheckComponentOemCatalogWpd(component))
                            continue;

                        var syncResult = manifesHandler.GetComponentSyncInfo(component.ComponentId, pathTolocalFile);
                        // Components whose sync information is missing or broken are logged and
                        // skipped without adding false, so they do not by themselves make the
                        // update fail.
                        if (CheckSyncResults(component, syncResult))
                            continue;

                        // Only schedules work; the actual downloads run in tasks collected in
                        // workers.
                        SyncLocalPatchData(success, manifesHandler, workers, component, pathTolocalFile, tmpLocalPath, syncResult);
                    }
                    // Waits for the first-level tasks only. SyncComponent waits for its own delta
                    // downloads inside its task, so all downloads have finished when this returns.
                    Task.WaitAll(workers.ToArray());

                    if (success.Contains(false))
                    {
                        listOfLogMessages.Append(" false success");
                        Logger.Error("Patch file Synchronization failed!");
                    }
                }
                else
                {
                    listOfLogMessages.Append(" manifest");
                    LogWhyManifestIsUnavailable(manifestReadResult);
                    success.Add(false);
                }
            }
            catch (Exception e)
            {
                listOfLogMessages.Append(e.Message);
                Logger.Error(e);
                success.Add(false);
            }

            stopWatch.Stop();
            Logger.Info("Update configuration {0}: Time elapsed: {1}", !success.Contains(false), stopWatch.Elapsed);

            // Checked even when the sync failed, so the message can carry both reasons.
            var hasIvantiDependencies = CheckIvantiFileDependencies();
            if (!hasIvantiDependencies)
                listOfLogMessages.Append(" - Missing Ivanti Dep.");

            var isConfigurationUpdated = !success.Contains(false) && hasIvantiDependencies;

            if (!isConfigurationUpdated)
            {
                var requestJsonData = new Dictionary<string, object>
                {
                    {"Error", listOfLogMessages.ToString()}
                };
                Tracker.Instance.SendEventAsync(EventType.ConfigurationUpdates, requestJsonData);
            }

            return isConfigurationUpdated;
        }

        /// <summary>
        /// True when every path in IvantiDependenciesPaths exists; an empty list gives true, as All
        /// does for no elements.
        /// </summary>
        public static bool CheckIvantiFileDependencies()
        {
            return BusinessLayerFactory.IvantiDependenciesPaths.All(File.Exists);
        }

        /// <summary>
        /// Appends a marker for each outcome to appendLogger: 4.1 missing file, 4.2 no validation
        /// result, 4.3 error text, 4.4 bad signature, 4.5 exception. Only a result with no error
        /// and a valid signature returns true.
        /// </summary>
        public bool ValidatePatch(string patchId, int langId, string patchpath, StringBuilder appendLogger)
        {
            try
            {
                appendLogger.Append("+++" + patchId + "+++");
                if (!File.Exists(patchpath))
                {
                    appendLogger.Append("4.1_");
                    return false;
                }

                var validationResult = BusinessLayerFactory.GetPackaging().IsPatchSignatureValid(patchId, langId, patchpath, appendLogger);

                if (validationResult == null)
                {
                    appendLogger.Append("4.2_");
                    Logger.Error("Failed to validate file {0}.", patchpath);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(validationResult.Error))
                {
                    appendLogger.Append("4.3_" + validationResult.Error);
                    Logger.Error("Failed to validate file {0}. Error: {1}", patchpath, validationResult.Error);
                    return false;
                }

                if (!validationResult.IsSignatureValid)
                {
                    appendLogger.Append("4.4_");
                    Logger.Error("Invalid file {0}.", patchpath);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                appendLogger.Append("4.5_");
                appendLogger.Append(e);
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Validates each install entry in order and stops at the first one whose file is missing
        /// or invalid, leaving DownloadExists of later entries as they were. The result compares
        /// the number of entries with DownloadExists set against the number of automated-download
        /// entries. For example, with two automated entries where the second fails, 1 against 2
        /// gives false.
        /// </summary>
        public bool ValidateProductDownloads(Product product, StringBuilder appendLogger)
        {
            bool result = false;
            try
            {
                appendLogger.Append("[(" + product.InstallInfos.Count + ")]");
                foreach (var info in product.InstallInfos)
                {
                    info.DownloadExists = ValidateProductinstallInfo(info, appendLogger);
                    if (!info.DownloadExists)
                    {
                        appendLogger.Append("2.1_");
                        break;
                    }
                    Logger.Debug("Download available {0}", info.LocalPath);
                }

                result = product.InstallInfos.Count(info => info.DownloadExists) == product.InstallInfos.Count(info => info.DownloadMethod == DownloadMethod.AutomatedDownload);
            }
            catch (Exception e)
            {
                appendLogger.Append("2.2_");
                appendLogger.Append(e.Message);
                Logger.Error(e);
            }

            return result;
        }

        /// <summary>
        /// The file is expected in the patches folder, under the name stored in InstallParameter.
        /// Language must be numeric text such as "1033"; any other text makes int.Parse throw,
        /// which ends in marker 3.2 and false. LocalPath is set only when the signature check
        /// passes.
        /// </summary>
        public bool ValidateProductinstallInfo(ProductInstallInfo pii, StringBuilder appendLogger)
        {
            try
            {
                var localPath = Path.Combine(ProductInfo.ShavlikPatchesPath, pii.InstallParameter);
                var isSignatureValid = ValidatePatch(pii.PackageId, int.Parse(pii.Language), localPath, appendLogger);

                if (isSignatureValid)
                    pii.LocalPath = localPath;
                else
                    appendLogger.Append("3.1_");

                return isSignatureValid;
            }
            catch (Exception e)
            {
                appendLogger.Append("3.2_");
                appendLogger.Append(e.Message);
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// True means skip: the component with this exact name (ordinal, case-sensitive compare) is
        /// never synchronized by UpdateConfiguration.
        /// </summary>
        private static bool CheckComponentOemCatalogWpd(ManifestComponent component)
        {
            if (string.Equals(component.ComponentName, "OemCatalogWpd.zip"))
            {
                Logger.Debug("Ignore OemCatalogWpd file");
                return true;
            }

            return false;
        }

        private static void DeleteFileIfExists(string tmpLocalPath)
        {
            if (File.Exists(tmpLocalPath))
                File.Delete(tmpLocalPath);
        }

        private static bool CheckNetworkAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Info("Not network connection available");
                return false;
            }
            return true;
        }

        /// <summary>
        /// True means the component should be skipped. All three checks run, so a null result logs
        /// twice: once as null and once as empty data.
        /// </summary>
        private static bool CheckSyncResults(ManifestComponent component, ManifestSyncResults syncResult)
        {
            var returnValue = false;

            if (syncResult == null)
            {
                Logger.Error("Failed to get information for component {0}.", component.ComponentId);
                returnValue = true;
            }

            if (!string.IsNullOrWhiteSpace(syncResult?.Error))
            {
                Logger.Error("Failed to get information for component {0} : {1} ", component.ComponentId, syncResult.Error);
                returnValue = true;
            }

            if (syncResult?.Component == null || syncResult.LocalFileInfo == null)
            {
                Logger.Error("Failed to get information for component {0}: {1}", component.ComponentId, "empty data");
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// A manifest that is null or carries an error text is reported both in the log and as a
        /// ConfigurationUpdates event with the license type; any other result sends nothing.
        /// </summary>
        private static void LogWhyManifestIsUnavailable(ManifestReadResults manifestReadResult)
        {
            if (manifestReadResult == null)
            {
                Logger.Error("Failed to read manifest");
                var requestJsonData = new Dictionary<string, object>
                {
                    { "Error", "Failed to read manifest" },
                    { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()}
                };
                Tracker.Instance.SendEventAsync(EventType.ConfigurationUpdates, requestJsonData);
            }
            else if (!string.IsNullOrWhiteSpace(manifestReadResult.Error))
            {
                Logger.Error("Failed to read manifest: {0}", manifestReadResult.Error);

                var requestJsonData = new Dictionary<string, object>
                {
                    {"Error", manifestReadResult.Error},
                    { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()}
                };
                Tracker.Instance.SendEventAsync(EventType.ConfigurationUpdates, requestJsonData);
            }
        }

        /// <summary>
        /// Opens the catalog through the metadata handler, disposed by using, and returns its
        /// release details. It returns null when the file is absent, when the details are null or
        /// carry an error text, or when an exception occurs; both detail failures are also sent as
        /// events. ReplaceFile relies on the null result to refuse a catalog it cannot read.
        /// </summary>
        private CatalogReleaseDetails ReadCatalogDetails(string catalogPath)
        {
            try
            {
                if (!File.Exists(catalogPath))
                {
                    Logger.Error("Catalog file not found: " + catalogPath);
                    return null;
                }

                CatalogReleaseDetails catalogReleaseDetails = null;
                using (var metadataHandler = BusinessLayerFactory.GetMetadata(catalogPath))
                {
                    catalogReleaseDetails = metadataHandler.GetCatalogReleaseDetails();
                    if (catalogReleaseDetails == null)
                    {
                        Logger.Error("Failed to get the catalog release details");
                        var requestJsonData = new Dictionary<string, object>
                    {
                        {"Error", "Failed to get the catalog release details"},
                        { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()}
                    };
                        Tracker.Instance.SendEventAsync(EventType.ConfigurationUpdates, requestJsonData);
                        return null;
                    }

                    if (!string.IsNullOrWhiteSpace(catalogReleaseDetails.Error))
                    {
                        Logger.Error("Failed to get the catalog release details: {0} ", catalogReleaseDetails.Error);
                        var requestJsonData = new Dictionary<string, object>
                        {
                            {"Error", catalogReleaseDetails.Error},
                            { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()}
                        };
                        Tracker.Instance.SendEventAsync(EventType.ConfigurationUpdates, requestJsonData);
                        return null;
                    }
                }
                return catalogReleaseDetails;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Returns true when the update should be skipped for today. enforce bypasses the check and
        /// leaves the counter untouched. Example, same day with a saved counter of 1: not limited,
        /// and the counter becomes 2 and is saved. On the next run that day the counter is 2, so
        /// the method returns true.
        /// </summary>
        private bool CheckIvantiPingsPerDayLimit(bool enforce)
        {
            if (enforce)
            {
                return false;
            }
            var ivantiPingsPerDay = _settings.IvantiPingsPerDay;
            Logger.Info("Ivanti call counter: {0}", ivantiPingsPerDay);
            string lastIvantiDate = _settings.IvantiToday;
            // Resets the saved counter and date in three cases: a new day with a nonzero counter,
            // no stored date yet, or a stored date equal to the invariant text of
            // DateTime.MinValue.
            if ((lastIvantiDate != _today && ivantiPingsPerDay != 0)
                || string.IsNullOrWhiteSpace(lastIvantiDate)
                || lastIvantiDate == DateTime.MinValue.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                ProductSettingsInstance.SaveIvantiPingsPerDay(0);
                ProductSettingsInstance.SaveIvantiToday(_today);
            }

            // Computed from the date read before the reset above, so a new day never counts as
            // limited.
            bool isCallsNumberLimitedPerDay = lastIvantiDate == _today && ivantiPingsPerDay >= MaxIvantiCallPerDay;
            // The counter is saved only while it stays at or below the limit, so this method never
            // stores more than 2, which holds the limit for the rest of the day.
            var numberOfIvantiCallsPerDay = ++_settings.IvantiPingsPerDay;
            if (numberOfIvantiCallsPerDay <= MaxIvantiCallPerDay)
            {
                ProductSettingsInstance.SaveIvantiPingsPerDay(numberOfIvantiCallsPerDay);
                ProductSettingsInstance.SaveIvantiToday(_today);
            }

            return isCallsNumberLimitedPerDay;
        }

        /// <summary>
        /// Returns a copy of the current license status, or null when the singleton is missing or
        /// cloning fails.
        /// </summary>
        public SwuLicenseStatus CloneLicenseInformation()
        {
            try
            {
                if (LicenseInformationSingleton.Instance != null)
                {
                    return (SwuLicenseStatus)LicenseInformationSingleton.Instance.LicenseStatus.Clone();
                }
                else
                {
                    Logger.Error("License information singleton is NULL");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Read on each access, so the save calls always go to the current settings instance.
        /// </summary>
        private ProductSettings ProductSettingsInstance => ProductSettings.Instance;

        /// <summary>
        /// The manifest download result is only written to the log; ReadManifests runs whether or
        /// not that download succeeded.
        /// </summary>
        private void CreateManifestResult(out IManifest manifesHandler, out ManifestReadResults manifestReadResult)
        {
            Logger.Info($"Manifest download: {_shavlikurl} {DownloadFileToShavlikFolder(_shavlikurl, ProductInfo.ShavlikManifestPath)}");
            manifesHandler = BusinessLayerFactory.GetManifest();
            manifestReadResult = manifesHandler.ReadManifests();
        }

        /// <summary>
        /// Deletes the file a delta download created, found the same way
        /// DownloadFileToShavlikFolder names it when given no path: the last segment of the URL,
        /// inside the folder. A blank URL, a missing folder or an empty last segment does nothing;
        /// errors are logged.
        /// </summary>
        private void DeleteDownloadedFileInShavlikFolder(string url)
        {
            try
            {
                if (!Directory.Exists(ProductInfo.ShavlikFolderPath))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                var uri = new Uri(url);
                var filename = uri.Segments.LastOrDefault();
                if (string.IsNullOrWhiteSpace(filename))
                {
                    return;
                }

                File.Delete(Path.Combine(ProductInfo.ShavlikFolderPath, filename));
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Full download of one component: fetches the latest version into tmpLocalPath, records
        /// the outcome in the shared bag, then moves the file into place through ReplaceFile. The
        /// download success is recorded before ReplaceFile runs, so a catalog that ReplaceFile
        /// declines still counts as true here.
        /// </summary>
        private void DownloadFile(ConcurrentBag<bool> result, ManifestComponent component, string pathTolocalFile, string tmpLocalPath,
           ManifestSyncResults syncResult)
        {
            try
            {
                var isDownloadedFileSuccessful = DownloadFileToShavlikFolder(syncResult.LocalFileInfo.LatestVersionDownloadInfo.Uri, tmpLocalPath);
                result.Add(isDownloadedFileSuccessful);

                Logger.Info("File download: {0} {1}", syncResult.LocalFileInfo.LatestVersionDownloadInfo.Uri, isDownloadedFileSuccessful);

                if (!isDownloadedFileSuccessful)
                    return;

                ReplaceFile(tmpLocalPath, pathTolocalFile, component);

                var requestJsonData = new Dictionary<string, object>
                {
                    { "Configuration Updated", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.CurrentCulture)},
                    { "Component name", component.ComponentName},
                    { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()},
                    { "UpdateType", "DownloadFile"}
                };
                Tracker.Instance.SendEventAsync(EventType.UpdateDevelopment, requestJsonData);
            }
            catch (Exception e)
            {
                result.Add(false);
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Creates the folder on first use and gives it a copy of the CommonApplicationData access
        /// rules, with inheritance blocked and inherited rules kept as explicit ones. With a blank
        /// filepath, the file name is the last URL segment: a URL ending in /delta/a1.bin saves as
        /// a1.bin in the folder. Any exception is logged and gives false.
        /// </summary>
        private bool DownloadFileToShavlikFolder(string url, string filepath)
        {
            try
            {
                string outputFilepath = filepath;
                using (var client = new WebClient())
                {
                    if (!Directory.Exists(ProductInfo.ShavlikFolderPath))
                    {
                        Directory.CreateDirectory(ProductInfo.ShavlikFolderPath);
                        if (Directory.Exists(ProductInfo.ShavlikFolderPath) && Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)))
                        {
                            var commonApplicationDataInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                            var directorySecurity = commonApplicationDataInfo.GetAccessControl();
                            directorySecurity.SetAccessRuleProtection(true, true);
                            Directory.SetAccessControl(ProductInfo.ShavlikFolderPath, directorySecurity);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(outputFilepath))
                    {
                        var uri = new Uri(url);
                        var filename = uri.Segments.LastOrDefault();
                        if (string.IsNullOrWhiteSpace(filename))
                        {
                            return false;
                        }

                        outputFilepath = Path.Combine(ProductInfo.ShavlikFolderPath, filename);
                    }

                    client.DownloadFile(url, outputFilepath);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Starts DownloadFile on a task, adds the task to workers for UpdateConfiguration to wait
        /// on, and returns whether scheduling succeeded.
        /// </summary>
        private bool DownloadWorker(ConcurrentBag<bool> result, List<Task> workers, ManifestComponent component, string pathTolocalFile, string tmpLocalPath,
            ManifestSyncResults syncResult)
        {
            try
            {
                var workerTask = Task.Factory.StartNew(() =>
                {
                    DownloadFile(result, component, pathTolocalFile, tmpLocalPath, syncResult);
                });
                workers.Add(workerTask);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Cached variant used by FillInstallInfoAll: details come from the handle ptr rather than
        /// a fresh query. It also sets Version, and when Helper says patches without automatic
        /// downloads are not included, it replaces the download method with the one from an
        /// assessment.
        /// </summary>
        private void FillInstallInfo(IPackaging packagingHandler, Product product, IntPtr ptr)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(product.ShavlikInformationJsonSerialized))
                {
                    Logger.Error("No scan results available");
                    return;
                }

                var jsonSerializer = new JavaScriptSerializer();

                var scanResults = jsonSerializer.Deserialize<ProductScanResult>(product.ShavlikInformationJsonSerialized);

                int patchesProcessed = 0;

                // A failure on one patch is logged and rethrown, which ends the loop for this
                // product; entries already added stay in InstallInfos.
                foreach (var missingPatch in scanResults.MissingPatches)
                {
                    try
                    {
                        // Up to MaxPatchesPerApplication missing patches per product are looked up.
                        if (patchesProcessed++ >= MaxPatchesPerApplication)
                        {
                            break;
                        }
                        var patchId = missingPatch.PatchId.ToString();

                        var downloadInformationResults = packagingHandler.GetCachedDownloadInformation(ptr, patchId, missingPatch.Region);
                        if (downloadInformationResults == null)
                        {
                            Logger.Error("Failed to get download infos for patch {0}, product {1}.", patchId, product.DisplayName);
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(downloadInformationResults.Error))
                        {
                            Logger.Error("Failed to get download infos for patch {0}. Error: {1}, product {2}. ", patchId, downloadInformationResults.Error, product.DisplayName);
                            continue;
                        }

                        if (downloadInformationResults.DownloadInformation == null)
                        {
                            Logger.Error("Invalid download information for patch {0} , product {1}.", patchId, product.DisplayName);
                            continue;
                        }

                        if (product.InstallInfos == null)
                            product.InstallInfos = new List<ProductInstallInfo>();

                        if (!Helper.ShouldIncludePatchesWithoutAutomaticDownloadsInScanResults())
                        {
                            Logger.Info("Getting Download Method For: " + product.ProgramName);
                            downloadInformationResults.DownloadInformation.DownloadMethod = BusinessLayerFactory
                                .GetAssessment(null, true, BusinessLayerFactory.GetTraceFilePath()).GetDownloadMethod(missingPatch.PatchId);
                            Logger.Info("Download Method: " + downloadInformationResults.DownloadInformation.DownloadMethod);
                        }
                        
                        // Region 0 is stored as language 1033. Version prefers a mocked value for
                        // the product, otherwise the formatted needed file version, or null when
                        // the detection results lack it.
                        product.InstallInfos.Add(new ProductInstallInfo()
                        {
                            UniqueId = product.UniqueId,
                            PackageId = patchId,
                            InstallParameter = downloadInformationResults.DownloadInformation.LanguageShavlikFilename,
                            Language = missingPatch.Region == 0 ? "1033" : missingPatch.Region.ToString(),
                            Url = downloadInformationResults.DownloadInformation.VendorUri,
                            DownloadSize = downloadInformationResults.DownloadInformation.FileSize,
                            DownloadMethod = (DownloadMethod)downloadInformationResults.DownloadInformation.DownloadMethod,
                            BulletinPage = missingPatch.BulletinDetails.BulletinPage,
                            BulletinId = missingPatch.BulletinDetails.Id,
                            BulletinSummary = missingPatch.BulletinDetails.Summary,
                            BulletinTitle = missingPatch.BulletinDetails.Title,
                            Version = Helper.GetMockedProductUpdateVersion(product.UniqueId) ?? missingPatch.PatchDetectionTestResults?.PatchFileVersionNeeded?.ToUiFormattedString(),
                            Severity = missingPatch.Severity
                        });
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        Logger.Error("Product name: {0} ", product.DisplayName);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error("Product name: {0} ", product?.DisplayName ?? "null");
            }
        }

        /// <summary>
        /// Uncached variant: queries download information per patch. Unlike the cached one, it
        /// leaves Version unset and keeps the download method reported by the packaging layer.
        /// </summary>
        private void FillInstallInfo(IPackaging packagingHandler, Product product)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(product.ShavlikInformationJsonSerialized))
                {
                    Logger.Error("No scan results available");
                    return;
                }
                var jsonSerializer = new JavaScriptSerializer();
                var scanResults = jsonSerializer.Deserialize<ProductScanResult>(product.ShavlikInformationJsonSerialized);
                int patchesProcessed = 0;
                foreach (var missingPatch in scanResults.MissingPatches)
                {
                    try
                    {
                        // Post-increment: the counter reads 0 through 19 for the first 20 patches
                        // and 20 for the 21st, which breaks the loop.
                        if (patchesProcessed++ >= MaxPatchesPerApplication)
                        {
                            break;
                        }
                        var patchId = missingPatch.PatchId.ToString();

                        var downloadInformationResults = packagingHandler.GetDownloadInformation(patchId, missingPatch.Region);

                        if (downloadInformationResults == null)
                        {
                            Logger.Error("Failed to get download infos for patch {0}, product {1}.", patchId, product.DisplayName);
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(downloadInformationResults.Error))
                        {
                            Logger.Error("Failed to get download infos for patch {0}. Error: {1}, Product {2} ", patchId, downloadInformationResults.Error, product.DisplayName); 
                            continue;
                        }

                        if (downloadInformationResults.DownloadInformation == null)
                        {
                            Logger.Error("Invalid download information for patch {0}, product {1} ", patchId, product.DisplayName);
                            continue;
                        }

                        if (product.InstallInfos == null)
                            product.InstallInfos = new List<ProductInstallInfo>();

                        product.InstallInfos.Add(
                            new ProductInstallInfo
                            {
                                UniqueId = product.UniqueId,
                                PackageId = patchId,
                                InstallParameter = downloadInformationResults.DownloadInformation.LanguageShavlikFilename,
                                Language = missingPatch.Region == 0 ? "1033" : missingPatch.Region.ToString(),
                                Url = downloadInformationResults.DownloadInformation.VendorUri,
                                DownloadSize = downloadInformationResults.DownloadInformation.FileSize,
                                DownloadMethod = (DownloadMethod)downloadInformationResults.DownloadInformation.DownloadMethod,
                                BulletinPage = missingPatch.BulletinDetails.BulletinPage,
                                BulletinId = missingPatch.BulletinDetails.Id,
                                BulletinSummary = missingPatch.BulletinDetails.Summary,
                                BulletinTitle = missingPatch.BulletinDetails.Title,
                                Severity = missingPatch.Severity
                            });
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        Logger.Error("Product {0}", product.DisplayName);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error("Product {0}.", product?.DisplayName ?? "null");
            }
        }

        /// <summary>
        /// Does nothing when the local file is in sync. An empty difference list leads to a full
        /// download. A non-empty or null list goes to SyncComponent, because a null Length compares
        /// unequal to 0. The value added to the bag only says whether scheduling worked.
        /// </summary>
        private void SyncLocalPatchData(ConcurrentBag<bool> success, IManifest manifesHandler, List<Task> workers, ManifestComponent component,
           string pathTolocalFile, string tmpLocalPath, ManifestSyncResults syncResult)
        {
            if (!syncResult.LocalFileInfo.IsLocalFileInSync)
            {
                success.Add(syncResult.LocalFileInfo.VersionDifferencesDownloadInfo?.Length == 0
                    ? DownloadWorker(success, workers, component, pathTolocalFile, tmpLocalPath, syncResult)
                    : SyncComponent(success, manifesHandler, workers, component, pathTolocalFile, tmpLocalPath, syncResult));
            }
        }

        /// <summary>
        /// For the catalog component, the temporary file must first be readable as a catalog;
        /// otherwise the method returns, leaving both the current file and the temporary one in
        /// place. Other components are swapped without checks. The delete comes first because
        /// File.Move fails when the target exists.
        /// </summary>
        private void ReplaceFile(string tmpLocalPath, string pathTolocalFile, ManifestComponent component)
        {
            if (string.Equals(component.ComponentName, "WindowsPatchData.zip"))
            {
                Logger.Info("Check if possible to read data before replacing the file");
                var catalogReleaseDetails = ReadCatalogDetails(tmpLocalPath);
                if (catalogReleaseDetails == null)
                {
                    return;
                }
                Logger.Info("Catalog release details: [version : {0}] [built date : {1}]",
                    catalogReleaseDetails.CatalogVersion,
                    catalogReleaseDetails.BuiltDateString);
            }

            Logger.Info("Replacing file: " + pathTolocalFile);
            File.Delete(pathTolocalFile);
            File.Move(tmpLocalPath, pathTolocalFile);
        }

        /// <summary>
        /// Delta path: one outer task downloads every delta in parallel, asks the manifest handler
        /// to synchronize the component, deletes the delta files, then calls ReplaceFile and sends
        /// an event. Failed delta downloads add false but do not stop synchronization. A null or
        /// error result adds false and returns before ReplaceFile. The method returns true once the
        /// task is scheduled.
        /// </summary>
        private bool SyncComponent(ConcurrentBag<bool> success, IManifest manifesHandler, List<Task> workers, ManifestComponent component,
            string pathTolocalFile, string tmpLocalPath, ManifestSyncResults syncResult)
        {
            try
            {
                var workerTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var innerResult = new ConcurrentBag<bool>();
                        Console.WriteLine(pathTolocalFile + " started");
                        Task.WaitAll(syncResult.LocalFileInfo.VersionDifferencesDownloadInfo.Select(delta => Task.Factory.StartNew(() =>
                        {
                            var isDeltaSuccessful = DownloadFileToShavlikFolder(delta.Uri, null);
                            innerResult.Add(isDeltaSuccessful);
                            Logger.Info("Delta download: {0} {1}", delta.Uri, isDeltaSuccessful);
                        })).ToArray());

                        if (innerResult.Contains(false))
                        {
                            Logger.Error("SyncComponent -> One of the downloads failed");
                            success.Add(false);
                        }

                        var result = manifesHandler.SynchronizeComponent(component.ComponentId, pathTolocalFile);

                        // Deltas are removed whether or not synchronization succeeded, since this
                        // runs before the result checks.
                        foreach (var delta in syncResult.LocalFileInfo.VersionDifferencesDownloadInfo)
                        {
                            DeleteDownloadedFileInShavlikFolder(delta.Uri);
                            Logger.Info("Delta deleted: {0}", delta.Uri);
                        }

                        if (result == null)
                        {
                            Logger.Error("Failed to synchronize component {0}.", component.ComponentId);
                            success.Add(false);
                            return;
                        }

                        if (!string.IsNullOrWhiteSpace(result.Error))
                        {
                            Logger.Error("Failed to synchronize component {0} : {1} ", component.ComponentId, result.Error);
                            success.Add(false);
                            return;
                        }

                        ReplaceFile(tmpLocalPath, pathTolocalFile, component);
                        Console.WriteLine(pathTolocalFile + " ended");

                        var requestJsonData = new Dictionary<string, object>
                {
                    { "Configuration Updated", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.CurrentCulture)},
                    { "Component name", component.ComponentName},
                    { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()},
                    { "UpdateType", "SyncComponent"}
                };
                        Tracker.Instance.SendEventAsync(EventType.UpdateDevelopment, requestJsonData);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        success.Add(false);
                    }
                });
                workers.Add(workerTask);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }
    }
}
