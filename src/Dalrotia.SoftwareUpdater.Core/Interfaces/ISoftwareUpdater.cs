/*
 * WCF service contract behind the client layer. Each product crosses as a serialized string, and
 * the job-starting operations that take an id return a string instead of a job context. Clients
 * can register for callbacks, list jobs, start one by id with StartJob and cancel it. They read a
 * job's result either as objects or as serialized strings with a separately returned serialized
 * type. The remaining operations are one-shot queries and commands on licensing, counters,
 * self-update, experiments and event tracking.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    [ServiceContract]
    public interface ISoftwareUpdater
    {
        [OperationContract]
        bool RegisterCallback();

        [OperationContract]
        bool Cancel(string jobId);

        [OperationContract]
        IEnumerable<ClientJobObject> GetListOfJobs(bool allJobs);

        /// <summary>
        /// Results arrive as untyped objects; the two operations below give a job's result in
        /// string form instead.
        /// </summary>
        [OperationContract]
        IEnumerable<object> GetJobResult(string jobId);

        /// <summary>
        /// index selects one entry, so a multi-item result takes one call per entry;
        /// GetSerializedJobResultType takes no index.
        /// </summary>
        [OperationContract]
        string GetSerializedJobResult(string jobId, int index);

        [OperationContract]
        string GetSerializedJobResultType(string jobId);

        [OperationContract]
        string DownloadProductAsync(string id, string serializedProduct, string destinationPath, int timeout);

        [OperationContract]
        string InstallProductAsync(string id, string serializedProduct, bool silent, int timeout);

        /// <summary>
        /// Takes one serialized string where ILayer.UpdateDriversAsync takes a List&lt;Product&gt;.
        /// </summary>
        [OperationContract]
        string UpdateDriversAsync(string id, string serializedProduct, bool silent, int timeout);

        [OperationContract]
        string DownloadProductAndInstallAsync(string id, string serializedProduct, string destinationPath, bool silent, int timeout);

        [OperationContract]
        string ListOfInstalledApplicationsAsync(string id, EApplicationTypes applicationTypes, int timeout);

        [OperationContract]
        string ListOfInstalledDriversAsync(string id, EApplicationTypes applicationTypes, int timeout);

        /// <summary>
        /// This operation, ScanListOfDriversAsync and ChangeProductAsync name their timeout in
        /// seconds; the other job operations name it only timeout.
        /// </summary>
        [OperationContract]
        string ScanListOfApplicationsAsync(string id, int timeoutInSecond);

        [OperationContract]
        string ScanListOfDriversAsync(string id, int timeoutInSecond);

        /// <summary>
        /// type is a plain int here, not the EProductModficationType that ILayer uses.
        /// </summary>
        [OperationContract]
        string ChangeProductAsync(string id, string serializedProduct, int type, bool silent, int timeoutInSecond);

        [OperationContract]
        LastScanInfo GetLastScanInfo();

        [OperationContract]
        bool StartJob(string jobId);

        [OperationContract]
        int CountOfRunningUpdateJobs();

        [OperationContract]
        void DownloadConfigFileAsync();

        [OperationContract]
        void TriggerCheckVersionAsync();

        [OperationContract]
        int AddContentToFileAndSaveSecure(string file, string content, bool appendOnly, bool saveNow);

        [OperationContract]
        SwuLicenseStatus RetrieveLicenseInformation();

        [OperationContract]
        string GetRegisteredUser();

        [OperationContract]
        bool ActivateOtc(string otc);

        [OperationContract]
        bool ServerUpdatePackageAvailable();

        [OperationContract]
        int TriggerSelfUpdate(bool waitForClosing);

        [OperationContract]
        void TriggerSelfUpdateAsync();

        [OperationContract]
        int GetLicenseRemainingHours();

        [OperationContract]
        bool IsUpdateFeatureEnabled(string jsonedProduct);

        [OperationContract]
        void DecreaseUpdateableAppCounter();

        [OperationContract]
        long GetUpdateableApplicationsCount();

        [OperationContract]
        void IncreaseUpdateableAppCounter();

        [OperationContract]
        bool TriggerDataPackager(string desktopPath);

        [OperationContract]
        void SendAarrrEvent(string eventType, string featureName, IDictionary<string, object> parameters);

        /// <summary>
        /// Returns a ServiceStack JsonObject, not a serialized string like the job results.
        /// </summary>
        [OperationContract]
        JsonObject RunABExperiment(string experimentId, string lang);

        [OperationContract]
        string GetCurrentExperimentIdAndSetToServiceTracker();

        [OperationContract]
        bool IsTrialPeriodExpired();

        [OperationContract]
        bool IsSpotlightEnabled();

        [OperationContract]
        bool IsDriverUpdaterIntegrated();
    }
}
