/*
 * Defines event kinds, numbered from zero in order of declaration, and then alias names that reuse
 * those numbers, so each alias is the same value as its target rather than a new event.
 */
namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    /// <summary>
    /// Values are implicit and may be stored or sent as numbers, so new events belong at the end.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Error is 0, so default(EventType) and any unset field read as Error.
        /// </summary>
        Error,
        InstallPackage,
        UninstallPackage,
        ConfigurationUpdate,
        LicenseActivate,
        LicenseUpdate,
        ScanStarted,
        UiOpened,
        VendorUrlOpened,
        ApplicationUpdated,
        SoftwareUpdaterUpdated,
        Heartbeat,
        ShavlikPings,
        InstallPackageClicked,
        DownloadPackageClicked,
        DownloadAllClicked,
        UpdatePackageClicked,
        UpdateAllClicked,
        StartPatchDeploy,
        EndPatchDeploy,
        ScanDriverClicked,
        ScanDriverDone,
        UpdateDriverClicked,
        StartDriverUpdate,
        EndDriverUpdate,
        NotificationClicked,
        NotificationOpen,
        Test,
        UpsellPageShown,
        ErrorPatchDeploy,
        /// <summary>
        /// As the last implicit member this is 30; adding after it gives 31, while inserting
        /// earlier would shift every later number.
        /// </summary>
        UpdateDevelopment,

        // Names other parts use for the events above.
        Activation = LicenseActivate,
        /// <summary>
        /// Because aliases share values, AppUpsellFree == UpsellPageShown is true, and
        /// Enum.ToString on 28 may return either name.
        /// </summary>
        AppUpsellFree = UpsellPageShown,
        ConfigurationUpdates = ConfigurationUpdate,
        DriverClickUpdateClicked = UpdateDriverClicked,
        DriverScanClicked = ScanDriverClicked,
        DriverScanDone = ScanDriverDone,
        Open = UiOpened,
        SoftwareClickUpdateClicked = UpdatePackageClicked,
        SoftwareDownloadAll = DownloadAllClicked,
        SoftwareDownloadClicked = DownloadPackageClicked,
        SoftwareInstallClicked = InstallPackageClicked,
        SoftwareUpdateAll = UpdateAllClicked,
        SoftwareUpdateVendorClick = VendorUrlOpened,
        ToastNotificationPopupShown = NotificationOpen,
        UpdaterHeartBeat = Heartbeat
    }
}
