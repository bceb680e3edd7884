/*
 * Wraps the deployment packaging library so callers can get download details, check the signature
 * of an installer, and build a package zip for one or many patches. Each public method throws
 * ArgumentNullException for missing arguments and builds PatchSpecifier objects from GUID strings
 * and language IDs. Each then opens a short-lived DeploymentPackager over the catalog path kept
 * since construction, with full tracing to a fixed trace path. Both packaging methods share
 * PackagerScheduler, which assembles the manifest, the reboot settings and the installation
 * settings and then calls Build. Each public method catches PackagerException and returns it in
 * PackagingResults.Error instead of throwing.
 */
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using NLog;
using ST.Deployment.Packaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Manager
{
    public class PackageManager : IPackageManager
    {
        /// <summary>
        /// Catalog path from the constructor, passed to every DeploymentPackager this class
        /// creates; it is not checked for null or existence here.
        /// </summary>
        private readonly string _catalogPath;
        /// <summary>
        /// Fixed machine identifier that PackagerScheduler pairs with _machineName in every
        /// PackageManifest.
        /// </summary>
        private const int MachineIdentifier = 127001;
        /// <summary>
        /// Relative staging directory passed to packager.Build along with the output zip name.
        /// </summary>
        private const string StagingDirectory = ".\\";
        private readonly string _machineName = "localhost";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Service-pack flag passed to every PatchSpecifier built here; nothing in this class
        /// assigns it, so it stays false.
        /// </summary>
        private readonly bool _isServicePack;

        public PackageManager(string catalogPath)
        {
            _catalogPath = catalogPath;
        }
        /// <summary>
        /// Returns vendor download details for one patch in one language. A null or empty ID, or a
        /// languageId of -1, throws. An ID that is not a GUID returns a result that holds only
        /// Error. Language 0 becomes 1033, so 0 looks up 1033, while 1031 is used unchanged. Only
        /// PackagerException is caught, so any other exception from the packager reaches the
        /// caller.
        /// </summary>
        public PackagingResults GetDownloadInformation(string patchIdInput, int languageId)
        {
            if (string.IsNullOrEmpty(patchIdInput))
            {
                throw new ArgumentNullException("patchIdInput");
            }
            if (languageId == -1)
            {
                throw new ArgumentNullException("languageId");
            }
            PackagingResults result = new PackagingResults();
            try
            {
                Guid patchId;
                if (!Guid.TryParse(patchIdInput, out patchId))
                {
                    result.Error = "Unable to parse patch id";
                    return result;
                }
                var specifier = new PatchSpecifier(patchId, _isServicePack, languageId == 0 ? 1033 : languageId);
                // The packager is built for this single specifier with every trace source on, a
                // trace cap of 100 files of 10,000,000 bytes each, and it is disposed as soon as
                // the lookup returns.
                using (var packager = new DeploymentPackager(
                    new DeploymentPackagerInitParameters.Builder(Guid.NewGuid(), this._catalogPath,
                            new[] { specifier }).SetTraceLevel(SourceLevels.All).SetTracePath(ProductInfo.ShavlikDeployDeepTraceFilePath)
                            .SetTraceMaxFileCount(100).SetTraceMaxSizeInBytes(10000000).Build()))

                {
                    var info = packager.RetrieveDownloadInformation(specifier);
                    result.PatchId = patchId;
                    // If DownloadUri is null, the null-conditional call leaves VendorUri null
                    // instead of throwing.
                    result.DownloadInformation = new DownloadInformation
                    {
                        VendorUri = info.DownloadUri?.ToString(),
                        FileSize = info.FileSize,
                        IsSignedByVendor = info.IsSignedByVendor,
                        LanguageShavlikFilename = info.LocalFileName
                    };
                }
            }
            catch (PackagerException e)
            {
                // The whole exception text, including its stack trace, goes into Error; PatchId
                // and DownloadInformation stay unset on this path.
                result.Error = "Failed to create packager due to error " + e;
            }
            return result;
        }

        /// <summary>
        /// Checks whether the installer file at installerFilePath has a valid signature for this
        /// patch and language. Every exit path appends a step marker to appendLogger, so
        /// appendLogger must not be null. Markers 6.1 to 6.3 come before the argument exceptions
        /// and 6.4 marks an ID that cannot be parsed. 6.5 marks a packager failure, and 6.6 ends
        /// both the success path and the packager-failure path. Language 0 maps to 1033, as in
        /// GetDownloadInformation.
        /// </summary>
        public PackagingResults IsPatchSignatureValid(string patchIdInput, int languageId, string installerFilePath, StringBuilder appendLogger)
        {
            Logger.Debug("IsPatchSignatureValid - patchIdInput: " + patchIdInput + " languageId: " + languageId + " + installerFilePath: " + installerFilePath);
            if (string.IsNullOrEmpty(patchIdInput))
            {
                appendLogger.Append("6.1_");
                throw new ArgumentNullException("patchIdInput");
            }
            if (languageId == -1)
            {
                appendLogger.Append("6.2_");
                throw new ArgumentNullException("languageId");
            }
            if (string.IsNullOrEmpty(installerFilePath))
            {
                appendLogger.Append("6.3_");
                throw new ArgumentNullException("installerFilePath");
            }
            PackagingResults result = new PackagingResults();
            try
            {
                Guid patchId;
                if (!Guid.TryParse(patchIdInput, out patchId))
                {
                    appendLogger.Append("6.4_");
                    result.Error = "Unable to parse patch id";
                    return result;
                }

                var spec = new PatchSpecifier(patchId, _isServicePack, languageId == 0 ? 1033 : languageId);
                using (var packager = new DeploymentPackager(
                    new DeploymentPackagerInitParameters.Builder(Guid.NewGuid(), this._catalogPath, new[] { spec })
                        .SetTraceLevel(SourceLevels.All).SetTracePath(ProductInfo.ShavlikDeployDeepTraceFilePath).SetTraceMaxFileCount(100).SetTraceMaxSizeInBytes(10000000).Build()))
                {
                    result.IsSignatureValid = packager.IsPatchFileSignatureValid(spec, installerFilePath);
                }
            }
            catch (PackagerException e)
            {
                // A packager failure appends 6.5 with the language and the message, then still
                // reaches the 6.6 marker below.
                appendLogger.Append("6.5_" + languageId + "_");
                appendLogger.Append(e.Message);
                result.Error = "Failed to create packager due to error " + e;
            }
            // Records the raw languageId, not the mapped one: a valid signature checked with
            // languageId 0 appends 6.6_True_0_.
            appendLogger.Append("6.6_" + result.IsSignatureValid + "_" + languageId + "_");
            return result;
        }

        /// <summary>
        /// Builds a package zip for one patch and one language. Unlike the lookup methods, it does
        /// not map languageId 0 to 1033 and does not check productId. A malformed patchId makes new
        /// Guid throw FormatException, and the general catch reports it as an unhandled exception.
        /// PackageFile is set only after PackagerScheduler returns.
        /// </summary>
        public PackagingResults StartPackaging(string productId, string patchId, int languageId, string packagezipFilename)
        {
            if (string.IsNullOrEmpty(patchId))
            {
                throw new ArgumentNullException("patchId");
            }
            if (languageId == -1)
            {
                throw new ArgumentNullException("languageId");
            }
            if (string.IsNullOrEmpty(packagezipFilename))
            {
                throw new ArgumentNullException("packagezipFilename");
            }
                
            PackagingResults result = new PackagingResults {PackagingResult = new Patch.EntitiesModels.Packaging.PackagingResult()};
            try
            {
                var specifier = new PatchSpecifier(new Guid(patchId), _isServicePack, languageId);

                this.PackagerScheduler(productId, packagezipFilename, new List<PatchSpecifier>() { specifier });

                result.PackagingResult.PackageFile = packagezipFilename;
            }
            catch (PackagerException e)
            {
                result.Error = "Failed to create packager due to error " + e;
            }
            catch (Exception e)
            {
                result.Error = "Unhandled exception " + e;
            }
            return result;
        }

        /// <summary>
        /// Builds one package zip that covers every patch in every region. patchCount must be
        /// positive and equal to the length of patchIds, and regions must not be empty; a violation
        /// of either rule throws ArgumentNullException. Errors are copied into
        /// PackagingResult.Status as well as Error, and a PackagerException adds only its message.
        /// </summary>
        public PackagingResults StartPackagingEx(string productId, int patchCount, string[] patchIds, int[] regions, string packagezipFilename)
        {
            if (patchIds == null || !patchIds.Any())
            {
                throw new ArgumentNullException("patchIds");
            }
            if (patchCount <= 0 || patchCount != patchIds.Count())
            {
                throw new ArgumentNullException("patchCount");
            }
            if (regions == null || regions.Count() == 0)
            {
                throw new ArgumentNullException("regions");
            }
            if (string.IsNullOrEmpty(packagezipFilename))
            {
                throw new ArgumentNullException("packagezipFilename");
            }

            PackagingResults result = new PackagingResults { PackagingResult = new Patch.EntitiesModels.Packaging.PackagingResult() };
            List<PatchSpecifier> patches = new List<PatchSpecifier>();

            try
            {
                foreach (string patchId in patchIds)
                {
                    // Forms the patch-by-region cross product in patch-major order: patches A and
                    // B with regions 1033 and 1031 give A/1033, A/1031, B/1033, B/1031. Duplicate
                    // IDs or regions produce duplicate specifiers, and region values are used as
                    // given.
                    patches.AddRange(regions.Select(languageId => new PatchSpecifier(new Guid(patchId), this._isServicePack, languageId)));
                }

                this.PackagerScheduler(productId, packagezipFilename, patches);

                result.PackagingResult.PackageFile = packagezipFilename;
            }
            catch (PackagerException e)
            {
                result.Error = "Unable to initialize packager due to error " + e.Message;
                result.PackagingResult.Status = result.Error;
            }
            catch (Exception e)
            {
                // A malformed ID makes new Guid throw FormatException, which lands here; any other
                // exception that is not a PackagerException gets the same message text.
                result.Error = "Unable to parse patch id " + e;
                result.PackagingResult.Status = result.Error;
            }
            return result;
        }
        /// <summary>
        /// Builds and writes the package for the given specifiers. The product ID is mapped to one
        /// registration ID that every PackagerPatch shares. The specifiers go into the init
        /// parameters of the packager and, wrapped, into the manifest. The installation settings
        /// depend on Helper.IsSpotlightActivated. Build runs inside the using block, so the
        /// packager is disposed only after Build returns or throws.
        /// </summary>
        private void PackagerScheduler(string productId, string packagezipFilename, List<PatchSpecifier> patches)
        {
            var registrationId = ProductInfo.ProductIdToReg(productId);
            using (DeploymentPackager packager = new DeploymentPackager(
            new DeploymentPackagerInitParameters.Builder(Guid.NewGuid(), this._catalogPath,
                    patches).SetTraceLevel(SourceLevels.All)
                    .SetTracePath(ProductInfo.ShavlikDeployDeepTraceFilePath)
                    .SetTraceMaxFileCount(100)
                    .SetTraceMaxSizeInBytes(10000000)
                    .Build()))
            {
                var packagePatches = new List<PackagerPatch>();
                patches.ForEach(p => packagePatches.Add(new PackagerPatch(null, p, registrationId)));

                var manifest = new PackageManifest(this._machineName, MachineIdentifier, packagePatches);

                string whoami = string.Empty;
                // The name of the current Windows account is passed into the reboot options, and
                // the identity is disposed as soon as its name has been read.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    whoami = identity.Name;
                }

                // The reboot is set for five minutes after the local wall-clock time, with the
                // DateTime kind cleared to Unspecified: a call at 14:00 gives 14:05.
                DateTime now = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
                DateTime SafeRebootTime = now.AddMinutes(5.0);

                // The force-action settings use fixed spans of 120, 60, 10 and 1 minutes, plus two
                // true flags.
                SafeRebootOptions SafeRebootOptions = new SafeRebootOptions(
                                    PowerState.Restart,
                                    new ScheduleActionOptions(SafeRebootTime),
                                    new ForceActionOptions(
                                        new ScheduleActionOptions(TimeSpan.FromMinutes(120)),
                                        TimeSpan.FromMinutes(60),
                                        TimeSpan.FromMinutes(10),
                                        true,
                                        true,
                                        TimeSpan.FromMinutes(1)),
                                    SafeRebootRequestor.Deployment,
                                    whoami,
                                    "Dalrotia Software Updater");

                // These online status settings are shared by both installation variants below.
                OnlineStatusParameters onlineStatus = new OnlineStatusParameters();
                onlineStatus.StatusHandlerLibrary = "IvantiDeployEventsListener.dll";
                onlineStatus.TrackingService = new Uri("http://tempuri.org/status");

                InstallationParameters iParams = null;
                // When IsSpotlightActivated is true, no post-deployment reboot options are set and
                // PostDeployRebootOnlyIfRequired is false. Otherwise the five-minute
                // SafeRebootOptions apply with that flag set to true. Both variants set QuietMode.
                if (Helper.IsSpotlightActivated())
                {
                    iParams = new InstallationParameters()
                    {
                        QuietMode = true,
                        PostDeploymentRebootOptions = null,
                        PostDeployRebootOnlyIfRequired = false,
                        OnlineStatus = onlineStatus
                    };
                }
                else
                {
                    iParams = new InstallationParameters()
                    {
                        QuietMode = true,
                        PostDeploymentRebootOptions = SafeRebootOptions,
                        PostDeployRebootOnlyIfRequired = true,
                        OnlineStatus = onlineStatus
                    };
                }


                // Logs the dialog title of SafeRebootOptions even when the IsSpotlightActivated
                // branch left those options out of iParams.
                Logger.Info($"PackagerScheduler(): InstallationParameters: QuiteMode ={iParams.QuietMode}, PostDeployRebootOnlyIfRequired= {iParams.PostDeployRebootOnlyIfRequired}, SafeRebootTitle = {SafeRebootOptions.DialogTitleText}");
                // Writes the package to packagezipFilename through the relative staging directory;
                // exceptions propagate to the calling StartPackaging method.
                packager.Build(manifest, iParams,
                    null, StagingDirectory, packagezipFilename);
            }
        }
    }
}
