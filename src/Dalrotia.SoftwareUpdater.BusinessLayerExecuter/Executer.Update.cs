/*
 * Downloads, installs, updates and changes products, each wrapped as a job by AddJob. Download
 * fetches a product's automated-download packages and checks them with the patch engine. Install
 * runs them through RunProcess, treats 0 and the reboot codes as success, and marks the scan's
 * copy updated through MarkUpdated. DownloadAndInstall and UpdateAll chain the two; UpdateAll goes
 * product by product and counts failures. Change runs the command from the product's uninstall
 * entry. Install, change and update jobs run inside WhileBusy, so they hold the machine-wide busy
 * semaphore. The rebootRequired field is shared, and the stored product list is changed under
 * Inspector.scanIsRunning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dalrotia.SoftwareUpdater.CommunicationManager.BackendCommunication;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Communication;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter
{
    public partial class Executer
    {
        /// <summary>
        /// Exit codes of a finished install that asks for a reboot (Windows Installer's).
        /// </summary>
        private static readonly int[] RebootExitCodes = { 3010, 1641 };

        /// <summary>
        /// A null id is replaced by one from JobProgress.CreateJobId for this job type and product.
        /// Download alone is not wrapped in WhileBusy and is not flagged as an update.
        /// </summary>
        public string DownloadProductAsync(string id, JobStateChanged progressCallback, Product product, string destinationPath, bool fromService, int timeoutInSecond)
        {
            return AddJob<List<ProductInstallInfo>>(id ?? JobProgress.CreateJobId(EJobType.Download, product.UniqueId), progressCallback, timeoutInSecond, fromService,
                "DownloadProduct", job => Download(job, product, destinationPath), EJobType.Download);
        }

        public string InstallProductAsync(string id, JobStateChanged progressCallback, Product product, bool silent, bool fromService, int timeoutInSecond)
        {
            // isUpdate true makes the job count in CountOfRunningUpdateJobs.
            return AddJob<List<ProductInstallInfo>>(id ?? JobProgress.CreateJobId(EJobType.Install, product.UniqueId), progressCallback, timeoutInSecond, fromService,
                "InstallProduct", job => WhileBusy(() => Install(job, product, silent)), EJobType.Install, true);
        }

        public string DownloadProductAndInstallAsync(string id, JobStateChanged progressCallback, Product product, string destinationPath = null, bool silent = true, bool fromService = true, int timeoutInSecond = -1, bool fromSpotlight = false)
        {
            // A null destinationPath lets Download use the patches folder.
            return AddJob<List<ProductInstallInfo>>(id ?? JobProgress.CreateJobId(EJobType.DownloadAndInstall, product.UniqueId), progressCallback, timeoutInSecond, fromService,
                "DownloadProductAndInstall", job => WhileBusy(() => DownloadAndInstall(job, product, destinationPath, silent)), EJobType.DownloadAndInstall, true, fromSpotlight);
        }

        /// <summary>
        /// Updates the products one after the other; the job starts at once. It ends Finished when
        /// all are updated, PartiallyFinishedWithErrors when some are and Error when none is.
        /// </summary>
        public string BeginUpdateApplicationsAsync(string id, JobStateChanged progressCallback, List<Product> products, bool silent, bool fromService, int timeoutInSecond)
        {
            // The id is passed as given, and the out list of updated ids is discarded.
            var jobId = AddJob<List<ProductInstallInfo>>(id, progressCallback, timeoutInSecond, fromService, "BeginUpdateApplications",
                job => WhileBusy(() => UpdateAll(job, products, silent, out _)), EJobType.DownloadAndInstall, true);
            // Unlike the other methods, this one queues the job at once; StartJob's result is
            // ignored, so the id is returned either way.
            StartJob(jobId);
            return jobId;
        }

        /// <summary>
        /// Runs the product's own modify, repair or uninstall command from its uninstall entry and
        /// waits for it.
        /// </summary>
        public string ChangeProductAsync(string id, JobStateChanged progressCallback, Product product, EProductModficationType type, bool silent, bool fromService, int timeoutInSecond)
        {
            // Any type other than Modification or Repair maps to Deinstallation.
            var jobType = type == EProductModficationType.Modification ? EJobType.Modification : type == EProductModficationType.Repair ? EJobType.Repair : EJobType.Deinstallation;
            return AddJob<object>(id ?? JobProgress.CreateJobId(jobType, product.UniqueId), progressCallback, timeoutInSecond, fromService,
                "ChangeProduct", job => WhileBusy(() => Change(job, product, type, jobType, silent)), jobType);
        }

        /// <summary>
        /// The validation log is built and then dropped; only the verdict is returned.
        /// </summary>
        public bool ValidedDownloadedFile(Product product) => new BackendDataManager().ValidateProductDownloads(product, new StringBuilder());

        /// <summary>
        /// Brings each automated download of the product (from the scan, else from the catalog)
        /// to the destination, patches folder by default; a file already there that passes the
        /// patch engine's check is kept, a downloaded one must pass it.
        /// </summary>
        private List<ProductInstallInfo> Download(ExecuterJob job, Product product, string destinationPath)
        {
            RaiseStatus(AppState.Download);
            List<ProductInstallInfo> infos;
            try
            {
                var backend = new BackendDataManager();
                // A null or empty InstallInfos is filled from the backend first; the filled list
                // is then read again from the product.
                if (!(product.InstallInfos?.Count > 0))
                {
                    backend.FillInstallInfoAll(new List<Product> { product });
                }

                // Only automated downloads are fetched; a product with none fails the job.
                infos = (product.InstallInfos ?? new List<ProductInstallInfo>()).Where(i => i.DownloadMethod == DownloadMethod.AutomatedDownload).ToList();
                if (infos.Count == 0)
                {
                    throw new InvalidOperationException($"No download for {product.DisplayName}");
                }

                var folder = destinationPath ?? ProductInfo.ShavlikPatchesPath;
                Directory.CreateDirectory(folder);
                // The declared sizes give the progress denominator; for example, packages of 30
                // and 70 bytes report progress out of 100.
                long total = infos.Sum(i => i.DownloadSize), done = 0;
                foreach (var info in infos)
                {
                    // InstallParameter serves as the file name inside the folder.
                    var path = Path.Combine(folder, info.InstallParameter);
                    var log = new StringBuilder();
                    // An existing file that passes the check is kept without downloading.
                    // int.Parse throws for a Language that is not a whole number, which ends the
                    // job through the catch.
                    if (!File.Exists(path) || !backend.ValidatePatch(info.PackageId, int.Parse(info.Language), path, log))
                    {
                        using (var source = WebRequest.Create(info.Url).GetResponse().GetResponseStream())
                        using (var target = File.Create(path))
                        {
                            var buffer = new byte[81920];
                            int read;
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                target.Write(buffer, 0, read);
                                // done runs across all packages, so the second package's progress
                                // continues from where the first ended.
                                job.Report(EJobState.Downloading, done += read, total);
                            }
                        }

                        // A freshly downloaded file must pass the same check. A failing file is
                        // deleted, so the next attempt downloads it again instead of keeping it.
                        if (!backend.ValidatePatch(info.PackageId, int.Parse(info.Language), path, log))
                        {
                            File.Delete(path);
                            throw new InvalidDataException($"The download {info.Url} fails the check: {log}");
                        }
                    }
                    else
                    {
                        // A kept file is credited with its declared size, so progress still
                        // reaches the total.
                        done += info.DownloadSize;
                    }

                    // Install reads LocalPath and DownloadExists from these same objects in
                    // product.InstallInfos.
                    info.LocalPath = path;
                    info.DownloadExists = true;
                }

                job.Report(EJobState.Downloaded, total, total);
            }
            catch
            {
                // A failed or cancelled download has ended too: the launcher's scan action is usable again.
                RaiseStatus(AppState.GlobalScanDetect);
                throw;
            }

            // On success GlobalScanDetect is followed by Ready; the failure path above raises only
            // GlobalScanDetect.
            RaiseStatus(AppState.GlobalScanDetect);
            RaiseStatus(AppState.Ready);
            return infos;
        }

        private List<ProductInstallInfo> DownloadAndInstall(ExecuterJob job, Product product, string destinationPath, bool silent)
        {
            // The returned list is dropped; Install finds the downloads through the LocalPath
            // values Download set on the product's install infos.
            Download(job, product, destinationPath);
            job.StartNewJobType(EJobType.Install);
            return Install(job, product, silent);
        }

        /// <summary>
        /// Runs the product's downloaded packages and waits for each; an exit code other than 0 or
        /// a reboot request fails the job with that code. Sets the reboot flag, the last update
        /// attempt, the product's new state and its diary entry, and raises ProductChanged.
        /// </summary>
        private List<ProductInstallInfo> Install(ExecuterJob job, Product product, bool silent, bool driver = false)
        {
            // Keeps the packages that were marked downloaded and whose file is still present.
            var infos = product.InstallInfos?.Where(i => i.DownloadExists && File.Exists(i.LocalPath)).ToList();
            // If none are left but the backend validates the product's downloads, falls back to
            // every package marked downloaded, without checking for the file.
            if (!(infos?.Count > 0) && new BackendDataManager().ValidateProductDownloads(product, new StringBuilder()))
            {
                infos = product.InstallInfos.Where(i => i.DownloadExists).ToList();
            }

            if (!(infos?.Count > 0))
            {
                throw new InvalidOperationException($"{product.DisplayName} is not downloaded");
            }

            // The attempt time is saved and announced before any installer runs, so a failed
            // install still counts as an attempt.
            var attempt = DateTimeOffset.UtcNow;
            Helper.SetSwuLastUpdateAttemptTime(attempt);
            LastUpdateAttemptTimeStampChanged?.Invoke(this, attempt);
            var exitCode = 0;
            // Stops after the first code that is neither 0 nor a reboot code: with three packages
            // returning 3010 and then 1603, the third never runs.
            for (var i = 0; i < infos.Count && (exitCode == 0 || RebootExitCodes.Contains(exitCode)); i++)
            {
                // Reports i+1 of count+1, so two packages show 1/3 and 2/3 and never reach the
                // total here.
                job.Report(EJobState.Downloaded, i + 1, infos.Count + 1);
                var msi = Path.GetExtension(infos[i].LocalPath).Equals(".msi", StringComparison.OrdinalIgnoreCase);
                // An .msi file goes through msiexec /i, with /qn /norestart when silent; any other
                // file runs directly with no arguments.
                exitCode = msi ? RunProcess("msiexec.exe", $"/i \"{infos[i].LocalPath}\"" + (silent ? " /qn /norestart" : ""), silent, job.TokenSource.Token)
                    : RunProcess(infos[i].LocalPath, string.Empty, silent, job.TokenSource.Token);
            }

            // Only the code of the last installer run decides success; for example, codes 0 then
            // 3010 give an update that needs a reboot.
            var updated = exitCode == 0 || RebootExitCodes.Contains(exitCode);
            // Each install overwrites the shared flag that lastUpdateRebootRequired reads, and a
            // failed install clears it.
            rebootRequired = updated && RebootExitCodes.Contains(exitCode);
            var changeState = !updated ? EProductChangeState.Error : rebootRequired ? EProductChangeState.RebootRequired : EProductChangeState.UpdatedAndInstalled;
            if (updated)
            {
                var oldVersion = product.DisplayVersion;
                // oldVersion is taken first, since MarkUpdated overwrites DisplayVersion; from
                // here on product is the stored copy.
                product = MarkUpdated(product, driver);
                if (driver)
                {
                    Diary.AddDriverUpdatedEntry(product.UniqueId, true);
                }
                else
                {
                    Diary.AddProductUpdatedEntry(product.DisplayName, product.DisplayVersion, oldVersion, product.NameAndArchitecture);
                }
            }

            var error = updated ? null : $"The installer of {product.DisplayName} ended with {exitCode}";
            // Raised on success and failure alike, before any exception, so listeners see failed
            // installs too.
            ProductChanged?.Invoke(this, new ProductEventArg { ChangeState = changeState, UniqueId = product.UniqueId, NewProduct = product, Error = error, Type = EJobType.Install });
            if (!updated)
            {
                // The exit code travels with the exception, so the job ends Error with the
                // installer's code.
                throw new JobEndException(EJobState.Error, exitCode, error);
            }

            return infos;
        }

        /// <summary>
        /// The last scan's copy of the product (or the given one) is up to date at its new version.
        /// </summary>
        private Product MarkUpdated(Product product, bool driver)
        {
            lock (Inspector.scanIsRunning)
            {
                // Drivers are looked up in the driver list, other products in the scan's list; a
                // product missing from the list is updated on its own.
                var stored = (driver ? drivers : Inspector.Collector.Products).FirstOrDefault(p => p.UniqueId == product.UniqueId) ?? product;
                // Distinct stops an object from being handled twice when the given product is
                // itself the stored one.
                foreach (var p in new[] { stored, product }.Distinct())
                {
                    // A null NewVersion keeps the current DisplayVersion; Version is set to the
                    // same value.
                    p.DisplayVersion = p.Version = p.NewVersion ?? p.DisplayVersion;
                    p.IsOutDated = false;
                    p.Group = ProductsGroup.None;
                    p.MaxSeverity = 0;
                    // Clearing InstallInfos removes the product from the updateable list, and a
                    // later Download fetches fresh install infos.
                    p.InstallInfos = null;
                }

                return stored;
            }
        }

        private List<ProductInstallInfo> UpdateAll(ExecuterJob job, List<Product> products, bool silent, out List<string> updated, bool driver = false)
        {
            var infos = new List<ProductInstallInfo>();
            updated = new List<string>();
            foreach (var product in products)
            {
                try
                {
                    // UpdateAll already runs inside WhileBusy, so Install is called directly here;
                    // Download and Install still raise their own status events.
                    Download(job, product, null);
                    infos.AddRange(Install(job, product, silent, driver));
                    updated.Add(product.UniqueId);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the whole batch instead of skipping to the next product.
                    throw;
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop goes on to the next product.
                    Logger.Error(e, "Update of {0} failed", product.DisplayName);
                    if (driver)
                    {
                        Diary.AddDriverUpdatedEntry(product.UniqueId, false);
                    }
                }
            }

            // With three products and one updated, the job ends PartiallyFinishedWithErrors with
            // "2 of 3 updates failed"; with none updated it ends Error. An empty list returns an
            // empty result.
            if (updated.Count < products.Count)
            {
                throw new JobEndException(updated.Count == 0 ? EJobState.Error : EJobState.PartiallyFinishedWithErrors, 0,
                    $"{products.Count - updated.Count} of {products.Count} updates failed");
            }

            return infos;
        }

        private object Change(ExecuterJob job, Product product, EProductModficationType type, EJobType jobType, bool silent)
        {
            string command;
            // The key is disposed once the command is read, before any process starts.
            using (var key = Inspector.OpenUninstallEntry(product))
            {
                if (key == null)
                {
                    throw new InvalidOperationException($"{product.DisplayName} has no uninstall entry");
                }

                // Deinstallation prefers QuietUninstallString when silent, else UninstallString.
                // Repair of a Windows Installer product runs msiexec /fa with its Guid. Any other
                // case, including repair of a non-MSI product, uses ModifyPath.
                command = type == EProductModficationType.Deinstallation ? (silent ? key.GetValue("QuietUninstallString") as string : null) ?? key.GetValue("UninstallString") as string
                    : type == EProductModficationType.Repair && key.GetValue("WindowsInstaller") as int? == 1 ? "msiexec.exe /fa " + product.Guid
                    : key.GetValue("ModifyPath") as string;
            }

            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException($"{product.DisplayName} has no {type} command");
            }

            job.Report(EJobState.InProgress, 0, 1);
            // The program is the quoted part, else the text up to ".exe", else up to the first space.
            var program = Regex.Match(command.Trim(), @"^(""[^""]*""|.+?\.exe\b|\S+)", RegexOptions.IgnoreCase).Value;
            var exitCode = RunProcess(program.Trim('"'), command.Trim().Substring(program.Length).Trim(), silent, job.TokenSource.Token);
            var reboot = RebootExitCodes.Contains(exitCode);
            // Reboot codes count as success, as in Install.
            if (exitCode != 0 && !reboot)
            {
                var error = $"{type} of {product.DisplayName} ended with {exitCode}";
                ProductChanged?.Invoke(this, new ProductEventArg { ChangeState = EProductChangeState.Error, UniqueId = product.UniqueId, Error = error, Type = jobType });
                throw new JobEndException(EJobState.Error, exitCode, error);
            }

            // After an uninstall the product is dropped from the stored list, while the last scan
            // info is kept.
            if (type == EProductModficationType.Deinstallation)
            {
                Diary.AddProductUninstalledEntry(product.DisplayName, product.DisplayVersion, product.NameAndArchitecture);
                lock (Inspector.scanIsRunning)
                {
                    Inspector.Store(Inspector.Collector.Products.Where(p => p.UniqueId != product.UniqueId).ToList(), Inspector.Collector.ScanInfo);
                }
            }

            // A reboot code still reports success, with the RebootRequired state and that marker
            // text in Error.
            ProductChanged?.Invoke(this, new ProductEventArg
            {
                ChangeState = reboot ? EProductChangeState.RebootRequired : EProductChangeState.Updated,
                UniqueId = product.UniqueId,
                Error = reboot ? "RebootRequiredSuccessError" : null,
                Type = jobType
            });
            // Change jobs have no result value.
            return null;
        }

        private static int RunProcess(string program, string arguments, bool silent, CancellationToken token)
        {
            // Cancellation is checked only once, before the process starts.
            token.ThrowIfCancellationRequested();
            // With UseShellExecute false, program has to name an executable; silent runs get no
            // window.
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = silent,
                WindowStyle = silent ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            using (var process = Process.Start(startInfo))
            {
                // Blocks until the process exits; cancelling the job does not stop a process
                // already running.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
