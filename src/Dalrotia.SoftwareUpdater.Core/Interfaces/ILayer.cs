/*
 * Declares the client layer the UI calls. Long operations start as job contexts, typed when they
 * yield a result and void otherwise. Short queries on products, licensing, counters and
 * experiments return values directly, and product changes, messages and notifications arrive as
 * events. Many members take a delegateToService flag, and most have a same-named counterpart on
 * ISoftwareUpdater, which never takes that flag and passes products as serialized strings. A job
 * can be rejoined by id through ConnectToCallback, or cancelled by id or by job type and product.
 * Every job-returning member defaults its timeout to -1.
 */
using System;
using System.Collections.Generic;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    public interface ILayer : IDisposable
    {
        event EventHandler<ProductEventArg> ProductChanged;
        event EventHandler<GeneralMessageArg> GeneralMessage;
        event EventHandler<NotificationObject> SendNotification;

        WinUpdate WinUpdate { get; }

        TypedJobContext<IEnumerable<Product>> ListOfInstalledApplicationsAsync(string id, bool delegateToService, EApplicationTypes applicationType, int timeout = -1);

        /// <summary>
        /// The service counterpart takes type as a plain int rather than this enum.
        /// </summary>
        VoidJobContext ChangeProductAsync(string id, bool delegateToService, Product product, EProductModficationType type, bool silent = false, int timeout = -1);

        IEnumerable<Product> ListOfInstalledApplications(EApplicationTypes applicationType);

        IEnumerable<Product> ListOfInstalledDrivers(EApplicationTypes applicationType);

        int CountOfRunningUpdateJobs(bool delegateToService);

        int CountOfInstalledApplications(EApplicationTypes applicationType);

        TypedJobContext<IEnumerable<DiaryEntry>> ListOfDiaryEntriesAsync(string id, int timeout = -1);

        LastScanInfo GetLastScanInfo(bool delegateToService);

        SwuLicenseStatus RetrieveLicenseInformation();

        VoidJobContext ScanListOfApplicationsAsync(string id, bool delegateToService, bool startImmediately = true, int timeout = -1);

        /// <summary>
        /// Unlike ScanListOfApplicationsAsync, delegateToService has a default here, and that
        /// default is true.
        /// </summary>
        VoidJobContext ScanListOfDriversAsync(string id, bool delegateToService = true, bool startImmediately = true, int timeout = -1);

        /// <summary>
        /// startImmediately defaults to false here but to true on both scan methods, so calls that
        /// rely on defaults pass opposite values.
        /// </summary>
        TypedJobContext<IEnumerable<ProductInstallInfo>> DownloadProductAsync(string id, bool delegateToService, Product product, string destinationFolder = null, bool startImmediately = false, int timeout = -1);

        TypedJobContext<IEnumerable<ProductInstallInfo>> DownloadProductAndInstallAsync(string id, bool delegateToService, Product product, string destinationFolder = null, bool silent = false, int timeout = -1);

        bool Cancel(string jobId);

        void OpenDashboard();

        bool OpenUpgradeLink();

        IEnumerable<ClientJobObject> GetAllJobs(bool delegateToService, bool allJobs);

        /// <summary>
        /// Hands back only the state view, not IJobContextResult with its Completed event.
        /// </summary>
        IJobContextState ConnectToCallback(string jobId);

        bool Cancel(EJobType jobType, Product product);

        void ReconnectToDownloadJobs(Action<TypedJobContext<IEnumerable<ProductInstallInfo>>> callBack);

        /// <summary>
        /// connectCallbacks defaults to true; ReconnectToDownloadJobs has no such switch.
        /// </summary>
        void ReconnectToUpdateJobs(Action<TypedJobContext<IEnumerable<ProductInstallInfo>>> callBack, bool connectCallbacks = true);

        VoidJobContext InstallProductAsync(string id, bool delegateToService, Product product, bool silent, int timeout = -1);

        /// <summary>
        /// Takes a list of products, whereas the service counterpart takes one serialized string.
        /// </summary>
        TypedJobContext<DriverUpdateResultInfo> UpdateDriversAsync(string id, bool delegateToService, List<Product> products, bool silent, int timeout = -1);

        bool ValidedDownloadedFile(Product product);

        bool ServiceIsRunning();

        int GetLicenseRemainingHours();

        bool ActivateOtc(string otc);

        string GetRegisteredUser();

        int TriggerSelfUpdate(bool waitForClosing);

        void TriggerSelfUpdateAsync();

        void RefreshCache();

        bool IsUpdateFeatureEnabled(string jsonedProduct);

        void DecreaseUpdateableAppCounter();

        void IncreaseUpdateableAppCounter();

        /// <summary>
        /// Returns long, while the installed-application and running-job counts are int.
        /// </summary>
        long GetUpdateableApplicationsCount();

        bool IsTrialPeriodExpired();

        bool TriggerDataPackager(string desktopPath);

        JsonObject RunABExperiment(string expId, string lang);

        void SendAarrrEvent(string eventType, string featureName, IDictionary<string, object> parameters);

        string GetCurrentExperimentIdAndSetToServiceTracker();

        bool IsSpotlightEnabled();

        bool IsDriverUpdaterIntegrated();
    }
}
