/*
 * Runs the self-update of the updater. A previously downloaded MSI in the temp repository is used
 * if its Authenticode signature checks out and deleted if it does not. Otherwise the update bridge
 * supplies a server URL, and the package is downloaded to that same path and verified.
 * ExecuteSelfUpdate copies the update helper and NLog files from the application directory to a
 * working directory. It holds them open while checking their signatures and launches the helper
 * with the package path and deploy channel. CheckAndStartSelfUpdate and UserTriggeredSelfUpdate
 * differ only in how they treat a busy application, reported by GlobalSemaphoreHelper.
 */
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.CertificateTools;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Core.UpdateBridge;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    /// <summary>
    /// Finds, downloads and launches self-update packages; each package and copied helper file must
    /// pass the Authenticode check against the Dalrotia common name before it is used.
    /// </summary>
    internal class UpdateChecker
    {
        private readonly string updateHelperName = "Dalrotia.SoftwareUpdater.UpdateHelper.exe";
        private readonly string nlogDependencyName = "NLog.dll";
        private readonly string nlogConfigurationName = "NLog.config";
        /// <summary>
        /// The source config is copied under this name but saved in the working directory as
        /// nlogConfigurationName.
        /// </summary>
        private readonly string nlogFileConfigurationName = "NLogFile.config";

        private readonly string downloadPackageName = "DalrotiaSoftwareUpdater.msi";

        /// <summary>
        /// A per-instance lock, so it serializes package lookup and download only for callers that
        /// share this UpdateChecker.
        /// </summary>
        private readonly object selfUpdateDownload = new object();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised only around the server download, with Downloading, then Done or Failed. A
        /// signature failure after a finished download raises nothing further.
        /// </summary>
        internal event EventHandler<EJobState> DownloadStateChanged;

        /// <summary>
        /// Returns a verified package path, or null when there is no valid local package and the
        /// server offers none.
        /// </summary>
        internal string GetSelfUpdateInstallPackage(SwuLicenseStatus licenseStatus)
        {
            lock (selfUpdateDownload)
            {
                string selfUpdatePackagePath = CheckForLocalUpdatePackage();

                if (selfUpdatePackagePath != null)
                {
                    // Check self update install package signature
                    if (!CheckValidFileSignature(selfUpdatePackagePath))
                    {
                        try
                        {
                            // Deleting the invalid local package ensures that the server download
                            // below writes a fresh file to the same path.
                            File.Delete(selfUpdatePackagePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }

                        selfUpdatePackagePath = null;
                    }
                }

                if (selfUpdatePackagePath == null)
                {
                    selfUpdatePackagePath = CheckForServerUpdatePackage(licenseStatus);
                }

                if (selfUpdatePackagePath == null)
                {
                    Logger.Info("No server SWU installation package found");
                    return null;
                }

                return selfUpdatePackagePath;
            }
        }

        /// <summary>
        /// Returns false when the copy step failed or a signature check failed; otherwise it
        /// returns whether the helper process started.
        /// </summary>
        internal bool ExecuteSelfUpdate(string updatePackagePath)
        {
            string updatehelperPath;
            string nlogPath;
            string nlogConfigPath;

            // Copy update helper tool to an application local directory
            CopyUpdateHelper(out updatehelperPath, out nlogPath, out nlogConfigPath);

            // The out values are null only when copying failed, because CopyUpdateHelper assigns
            // all three together after the copies succeed.
            if ((updatehelperPath == null) || (nlogPath == null) || (nlogConfigPath == null))
            {
                return false;
            }

            // Check if valid signature before updating
            using (var updateHelperHandle = FileLockHandle.CreateFileAndSetWithReadAccess(updatehelperPath))
            using (var nlogDependencyHandle = FileLockHandle.CreateFileAndSetWithReadAccess(nlogPath))
            using (var nlogConfigFileHandle = File.Exists(nlogConfigPath) ? FileLockHandle.CreateFileAndSetWithReadAccess(nlogConfigPath) : null)
            {
                // The helper and NLog.dll are held open for read while checked, so the files
                // verified are the files launched; the optional NLog config, which carries no
                // signature, is held open too, so the config copied is the one the helper reads.
                if (!CheckValidFileSignature(updatehelperPath) || !CheckValidFileSignature(nlogPath))
                {
                    // Handles are released before the deletes below, which could fail while the
                    // files are still held open.
                    updateHelperHandle.Release();
                    nlogDependencyHandle.Release();
                    nlogConfigFileHandle?.Release();

                    try
                    {
                        File.Delete(updatehelperPath);
                        File.Delete(nlogPath);
                        // File.Delete does not throw for a file that does not exist, so a config
                        // that was never copied is not an error here.
                        File.Delete(nlogConfigPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                    return false;
                }

                return LaunchUpdateHelper(updatehelperPath, updatePackagePath);
            }
        }

        /// <summary>
        /// Unlike the user-triggered path, this gives up at once if the application is busy.
        /// </summary>
        internal bool CheckAndStartSelfUpdate(SwuLicenseStatus licenseStatus)
        {
            string selfUpdatePackagePath = GetSelfUpdateInstallPackage(licenseStatus);

            if (string.IsNullOrWhiteSpace(selfUpdatePackagePath))
            {
                return false;
            }

            if (GlobalSemaphoreHelper.IsBusy())
            {
                Logger.Info("Application busy. Not possible to update now");

                return false;
            }

            // Check if valid signature before updating
            return ExecuteSelfUpdate(selfUpdatePackagePath);
        }

        /// <summary>
        /// Counts polling rounds, not seconds: 60 rounds of 200 ms give at most about 12 seconds of
        /// waiting.
        /// </summary>
        const int TimeoutUIOperationRequested = 60;

        /// <summary>
        /// Returns 0 both when no package is available and when the helper was launched, 1 when the
        /// application stayed busy, and -1 when copying, verification or launch failed.
        /// </summary>
        internal int UserTriggeredSelfUpdate(SwuLicenseStatus licenseStatus, bool waitForClosing)
        {
            string selfUpdatePackagePath = GetSelfUpdateInstallPackage(licenseStatus);

            if (string.IsNullOrWhiteSpace(selfUpdatePackagePath))
            {
                return 0;
            }

            //update is user triggered so UI shows a percentage and wil only let the user close the application when download and install have finished.
            if (waitForClosing)
            {
                //App is downloading and installing signature update(wait for that)
                for (int i = 0; GlobalSemaphoreHelper.IsBusy() && i < TimeoutUIOperationRequested; i++)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }

            //update is only triggered if app doesn't block it
            if (GlobalSemaphoreHelper.IsBusy())
            {
                Logger.Info("Application busy. Not possible to update now");

                return 1; //Won't do the sw update since the app is busy, application is busy.
            }

            if (!ExecuteSelfUpdate(selfUpdatePackagePath))
            {
                return -1; //failed to execute self update
            }

            return 0;
        }

        internal bool CheckValidFileSignature(string filePath)
        {
            // Success requires both a valid Authenticode signature and the expected Dalrotia signer
            // name.
            var result = new AuthenticodeVerifier().VerifySignature(filePath, KnownCommonNames.Dalrotia).IsSuccessful;

            if (result)
            {
                Logger.Info("Signature check successful [" + filePath + "]");
            }
            else
            {
                Logger.Error("Signature check failed [" + filePath + "]");
            }

            return result;
        }

        internal bool LaunchUpdateHelper(string executablepath, string msipath)
        {
            if ((executablepath == null) || (msipath == null))
            {
                Logger.Error("UpdateHelper launch error: invalid parameters");

                return false;
            }

            // The MSI path is quoted so that spaces survive argument parsing. For example, C:\a
            // b\p.msi becomes "C:\a b\p.msi" followed by a space and the deploy channel.
            string parameters = "\"" + msipath + "\"";

            // Append deploy channel value
            parameters += " " + Helper.GetDeployChannel();

            // Disposing the Process object only frees the handle; the helper keeps running, and
            // this method does not wait for it to finish.
            using (var proc = new Process())
            {
                Logger.Debug("UpdateHelper launch info: {0} - {1}", executablepath, parameters);

                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.ErrorDialog = false;
                // Standard streams are redirected and never read, so no console is attached to the
                // hidden helper.
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Start the self update executable
                proc.StartInfo.FileName = executablepath;
                proc.StartInfo.Arguments = parameters;
                proc.StartInfo.LoadUserProfile = false;
                proc.EnableRaisingEvents = true;

                try
                {
                    proc.Start();
                }
                catch (Exception ex)
                {
                    Logger.Error("UpdateHelper launch error : " + ex.Message);

                    return false;
                }
                Logger.Info("UpdateHelper launched {0}", proc.Id);

                return true;
            }
        }

        internal void CopyUpdateHelper(out string updatehelperPath, out string nlogPath, out string nlogConfigPath)
        {
            updatehelperPath = null;
            nlogPath = null;
            nlogConfigPath = null;

            // The helper runs from this working directory rather than from the application
            // directory, copied there together with its NLog dependency.
            string tempPath = ProductInfo.FullUpdateHelperWorkingPath;

            // Check if a folder for updatehelper exists in Common Application Data
            if (!Directory.Exists(tempPath))
            {
                Logger.Debug("Creating directory {0}", tempPath);

                try
                {
                    Directory.CreateDirectory(tempPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("Fail to copy update helper tool to working directory: " + ex.Message);

                    // Returns with all outputs still null, which ExecuteSelfUpdate treats as
                    // failure.
                    return;
                }
            }
            else
            {
                Logger.Debug("Using existing directory {0}", tempPath);
            }

            var srctoolpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, updateHelperName);
            var srcnlogpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nlogDependencyName);
            var srcnlogconfigpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nlogFileConfigurationName);

            var dsttoolpath = Path.Combine(tempPath, updateHelperName);
            var dstnlogpath = Path.Combine(tempPath, nlogDependencyName);
            var dstnlogconfigpath = Path.Combine(tempPath, nlogConfigurationName);

            try
            {
                Logger.Debug("Copy update helper tool to working directory: {0} - {1}", srctoolpath, dsttoolpath);
                // Overwrite is enabled, so files left behind by an earlier run are replaced by the
                // current application copies.
                File.Copy(srctoolpath, dsttoolpath, true);
                File.Copy(srcnlogpath, dstnlogpath, true);

                //NLog.config file is optional
                if (File.Exists(srcnlogconfigpath))
                {
                    File.Copy(srcnlogconfigpath, dstnlogconfigpath, true);
                }

                // Outputs are set only after every copy has succeeded; any exception leaves all
                // three null.
                updatehelperPath = dsttoolpath;
                nlogPath = dstnlogpath;
                nlogConfigPath = dstnlogconfigpath;
            }
            catch (Exception ex)
            {
                Logger.Error("Fail to copy update helper tool to working directory: " + ex.Message);
            }
        }

        internal UpdateBridgeResponse GetUpdatePackageInfo(SwuLicenseStatus licenseStatus)
        {
            var updateBridge = new UpdateBridge();
            var response = updateBridge.CheckForUpdate(licenseStatus);

            if (response == null)
            {
                Logger.Error("Server Response empty");

                return null;
            }

            if (response.Error != null)
            {
                // -32001 is logged at Info level as the normal "no update for this user" answer;
                // any other error code is logged as an error. Both cases return null.
                if (response.Error.Code == -32001)
                {
                    // No update for this user
                    Logger.Info("Server Response: {0} [{1}]", response.Error.Message, response.Error.Code);
                }
                else
                {
                    Logger.Error("Server Response: {0} [{1}]", response.Error.Message, response.Error.Code);
                }

                return null;
            }

            // Server and Filename are both required because the download URL is built from them.
            if (response.Result == null || response.Result.Server == null || response.Result.Filename == null)
            {
                Logger.Error("Server Response incomplete");

                return null;
            }

            return response;
        }

        internal string CheckForServerUpdatePackage(SwuLicenseStatus licenseStatus)
        {
            var response = GetUpdatePackageInfo(licenseStatus);

            if (response == null) return null;

            // Plain concatenation with no separator added, so Server must already end with the
            // path separator that comes before Filename.
            var url = response.Result.Server + response.Result.Filename;
            // Downloads to the same path that CheckForLocalUpdatePackage checks, so a verified
            // download is found locally on a later call.
            var tempfilepath = GetUpdatePackagePath();

            Logger.Debug("Downloading update package from: " + url);

            try
            {
                if (DownloadStateChanged != null)
                    DownloadStateChanged(this, EJobState.Downloading);

                using (var client = new WebClient())
                {
                    // DownloadFile overwrites any existing file at that path and blocks until the
                    // transfer completes.
                    client.DownloadFile(url, tempfilepath);
                }

                if (DownloadStateChanged != null)
                    DownloadStateChanged(this, EJobState.Done);
            }
            catch (Exception e)
            {
                Logger.Error(e);

                if (DownloadStateChanged != null)
                    DownloadStateChanged(this, EJobState.Failed);

                return null;
            }

            // Check downloaded install package signature
            if (!CheckValidFileSignature(tempfilepath))
            {
                try
                {
                    // An unverified download is removed so that it is not later picked up as a
                    // local package.
                    File.Delete(tempfilepath);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return null;
            }

            Logger.Info("Got SWU installation package from server");

            return tempfilepath;
        }

        /// <summary>
        /// Checks existence only; the caller verifies the signature.
        /// </summary>
        internal string CheckForLocalUpdatePackage()
        {
            string tempfilepath = GetUpdatePackagePath();

            if (File.Exists(tempfilepath))
            {
                Logger.Info("Found a local SWU installation package");

                return tempfilepath;
            }
            else
            {
                Logger.Info("No local SWU installation package found");
                return null;
            }
        }

        internal string GetUpdatePackagePath()
        {
            // Both the lookup and the download resolve to this single fixed file name in the temp
            // repository.
            return Path.Combine(ProductInfo.FullTempRepositoryPath, downloadPackageName);
        }
    }
}
