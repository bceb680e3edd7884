using System;

namespace Dalrotia.SoftwareUpdater.Core.Enums
{
    /// <summary>
    /// Which products a listing returns; passed by name over WCF.
    /// </summary>
    public enum EApplicationTypes
    {
        Applications,
        Installed,
        Outdated,
        Drivers,
        ScannedApplication,
        UpdateableApplication
    }

    /// <summary>
    /// Kind of a GeneralMessageArg; sent to the page as int.
    /// </summary>
    public enum EMessageType
    {
        General,
        Information,
        Warning,
        Error,
        Critical,
        CriticalConfigurationError,
        Notification,
        Progress,
        NewDiaryStat
    }

    /// <summary>
    /// The message a GeneralMessageArg or NotificationObject carries.
    /// </summary>
    public enum EMessage
    {
        UnknownApplicationInfo,
        UpdateFound,
        SettingSaved,
        SettingSaveFailedNeedReStart,
        SettingSaveFailedNoUploadTarget,
        CriticalConfigurationError,
        ReportJobIdFailed,
        SelfUpdateNoUpdate,
        SelfUpdateDownload,
        SelfUpdateDownloadFinished,
        SelfUpdateDownloadFailed,
        SelfUpdateUnknownError,
        SelfUpdateClose,
        DownloadUpdateForLauncherStarted,
        DownloadUpdateForLauncherCompleted,
        DownloadUpdateForLauncherFailed,
        CLConNotificationConnectionTimedOut,
        CLConNotificationExecutionTimedOut,
        CLConNotificationNetworkAccessDenied
    }

    /// <summary>
    /// Sent as int to ISoftwareUpdater.ChangeProductAsync: 1 - modify, 2 - repair.
    /// </summary>
    public enum EProductModficationType
    {
        Deinstallation = 0,
        Modification = 1,
        Repair = 2
    }

    /// <summary>
    /// Outcome of a product change; flags, so UpdatedAndInstalled also holds Installed.
    /// </summary>
    [Flags]
    public enum EProductChangeState
    {
        None = 0,
        Installed = 2,
        Updated = 4,
        Completed = Updated,
        UpdatedAndInstalled = Updated | Installed,
        RebootRequired = 8,
        AdminRightsNeeded = 16,
        Canceled = 32,
        Cancelled = Canceled,
        Error = 64,
        Abort = 128
    }

    /// <summary>
    /// Actions the web UI reports to its controller.
    /// </summary>
    public enum EuiActionName
    {
        ScanBegin,
        ScanDone,
        InitialScanDone,
        DriverScanBegin,
        UpdateBegin,
        UpdateDone,
        UpdateAbort,
        UpdateFailed,
        DownloadAndInstallBegin,
        DownloadAndInstallDone,
        DownloadAndInstallAbort,
        ChangeBegin,
        Install,
        ShowXmasAd
    }

    public enum EProductCollectorTypes
    {
        StorageV1ProductCollector
    }

    /// <summary>
    /// Written as numbers into the diary file, so the values must never change.
    /// </summary>
    public enum DiaryEntryType
    {
        ProductUpdated = 0,
        ProductOutdated = 1,
        ProductUninstalled = 2,
        ProductUninstallTriggered = 3,
        ProductModifyTriggered = 4,
        ProductRepairTriggered = 5,
        ProductLinkClicked = 6,
        ProductsOutdatedCount = 7,
        AllProductsUpToDate = 8,
        DriverUpdated = 9,
        DriverOutdated = 10,
        DriversOutdatedCount = 11
    }

    [Flags]
    public enum ProductsGroup
    {
        None = 0,
        NeedUpgrade = 1
    }
}
