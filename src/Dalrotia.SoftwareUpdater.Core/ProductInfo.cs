using System;
using System.IO;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.Core
{
    /// <summary>
    /// The product's version, install facts and the paths of its data under the common
    /// application data folder (%ProgramData%\Dalrotia\SoftwareUpdater).
    /// </summary>
    public static class ProductInfo
    {
        public static readonly string FullAppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalrotia", "SoftwareUpdater");

        public static readonly string FullLogfilePath = Path.Combine(FullAppDataPath, "LogFiles");
        public static readonly string FullLogfilePathUI = Path.Combine(FullAppDataPath, "LogFilesUI");
        public static readonly string FullDiaryFilePath = Path.Combine(FullAppDataPath, "Dalrotia.SoftwareUpdater.Diary.json");
        public static readonly string FullSoftwareUpdaterConfigurationFilePath = Path.Combine(FullAppDataPath, "DalrotiaSoftwareUpdater.Data.json");
        public static readonly string FullLicenseFilePath = Path.Combine(FullAppDataPath, "DalrotiaSoftwareUpdater.License");
        public static readonly string FullTempRepositoryPath = Path.Combine(FullAppDataPath, "TempRepository");
        public static readonly string FullUpdateHelperWorkingPath = Path.Combine(FullAppDataPath, "UpdateHelper");
        public static readonly string FullNewWCFAPIMockedScanResultFilePath = Path.Combine(FullAppDataPath, "NewWCFAPIMockedScanResult.json");
        public static readonly string FullNewWCFAPIMockedUpdateResultFilePath = Path.Combine(FullAppDataPath, "NewWCFAPIMockedUpdateResult.json");

        /// <summary>
        /// The folder the program runs from: every shipped file lies next to Core.
        /// </summary>
        public static readonly string InstallationPath = Path.GetDirectoryName(typeof(ProductInfo).Assembly.Location);

        /// <summary>
        /// The service executable; its creation time is the install date.
        /// </summary>
        public static readonly string FullInstallInfoPath = Path.Combine(InstallationPath, "Dalrotia.SoftwareUpdater.ServiceHost.exe");

        public static readonly string ShavlikFolderPath = Path.Combine(FullAppDataPath, "ShavlikData");
        public static readonly string ShavlikPatchesPath = Path.Combine(ShavlikFolderPath, "Patches");
        public static readonly string ShavlikManifestPath = Path.Combine(ShavlikFolderPath, "dalrotia.manifest.xml");
        public static readonly string ShavlikCatalogPath = Path.Combine(ShavlikFolderPath, "WindowsPatchData.zip");
        public static readonly string ShavlikManifest7zPath = Path.Combine(ShavlikFolderPath, "7z.dll");
        public static readonly string ShavlikManifestcl5Path = Path.Combine(ShavlikFolderPath, "cl5.exe");
        public static readonly string ShavlikManifestsaferebootPath = Path.Combine(ShavlikFolderPath, "SafeReboot.exe");
        public static readonly string ShavlikManifestsafereboot64Path = Path.Combine(ShavlikFolderPath, "SafeReboot64.exe");
        public static readonly string ShavlikManifestsDeployPath = Path.Combine(ShavlikFolderPath, "STDeploy.exe");
        public static readonly string ShavlikAssTraceFilePath = Path.Combine(FullLogfilePath, "ShavlikAssessment.trace.log");
        public static readonly string ShavlikMetTraceFilePath = Path.Combine(FullLogfilePath, "ShavlikMetadata.trace.log");
        public static readonly string ShavlikSynTraceFilePath = Path.Combine(FullLogfilePath, "ShavlikSync.trace.log");
        public static readonly string ShavlikDeployDeepTraceFilePath = Path.Combine(FullLogfilePath, "ShavlikDeploy.trace.log");

        /// <summary>
        /// The patch engine's licence code; it is empty, so the engine refuses to start.
        /// </summary>
        public static readonly string ShavlikLicensingPwd = string.Empty;

        /// <summary>
        /// Name of the registry value (under HKLM\Software\Dalrotia\SoftwareUpdater) that keeps the
        /// last self-update attempt.
        /// </summary>
        public const string SwuLastUpdateAttemptTimeStamp = "SwuLastUpdateAttemptTimeStamp";

        public static string CurrentVersion => typeof(ProductInfo).Assembly.GetName().Version.ToString();

        public static DateTime? InstallDate => InstallDateUtils.GetInstallDateFromFile(null) ?? InstallDateUtils.GetInstallDateFromRegistry();

        /// <summary>
        /// The patch engine registers a package under the numeric catalogue id of its product; an
        /// id that is not a number gives 0.
        /// </summary>
        public static int ProductIdToReg(string productId)
        {
            int registrationId;
            return int.TryParse(productId, out registrationId) ? registrationId : 0;
        }
    }
}
