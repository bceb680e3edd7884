using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using System;
using System.Text;

namespace Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer
{
    using System.Threading;

    /// <summary>
    /// Implementation of IPackaging interface, holds the communication between the
    /// Dalrotia MUI and IvantiNetAdapter project
    /// </summary>
    public class IvantiPackaging : IPackaging
    {
        /// <summary>
        /// The wait is 10 * 60 * 1000 = 600000 ms. A caller that cannot get the lock within that
        /// time gets a TimeoutException instead of a result.
        /// </summary>
        private static readonly int MAX_TIMEOUT = 10 * 60 * 1000; // 10 min - timeout; the current operation will be aborted if other operation is currently executed
        /// <summary>
        /// Static, so one lock covers every IvantiPackaging instance in the process: only one
        /// packaging call runs at a time across all of them.
        /// </summary>
        private static readonly object lockPack = new object();


        private readonly PackageManager _packagingManager;

        /// <summary>
        /// Constructor for the Package manager and is used in the MUI
        /// </summary>
        /// <param name="catalogPath">the path to the package catalog is U2 in MUI, for this situation it can be null</param>
        public IvantiPackaging(string catalogPath)
        {
            // Passing the flag by ref lets finally tell whether the lock is actually held, so Exit
            // is never called without a matching enter.
            bool MonitorAcquired = false;
            try
            {
                // Building the manager is serialized under the same lock as the packaging calls,
                // so a construction cannot overlap a running package operation.
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                // A timed-out wait leaves the manager unassigned and the constructor throws, so no
                // half-built instance is handed out.
                if (!MonitorAcquired) { throw new TimeoutException(); }
                _packagingManager = new PackageManager(catalogPath);
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        /// Implementation of Start Packaging method
        /// </summary>
        /// <param name="productId">the product id for the selected patch</param>
        /// <param name="patchId">the patch id for the patch to be packaging as partial content</param>
        /// <param name="languageId">the language id for the patch</param>
        /// <param name="packagezipFilename">the archive file where the downloaded content should be saved</param>
        /// <returns>Packaging results instance which contains properties about the the completed operation or the empty object on error</returns>
        public PackagingResults StartPackaging(string productId, string patchId, int languageId, string packagezipFilename)
        {
            PackagingResults result = new PackagingResults();
            bool MonitorAcquired = false;
            try
            {
                // The TimeoutException thrown here is not caught below; only errors from the
                // manager call are turned into a result.
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                if (!MonitorAcquired) { throw new TimeoutException(); }
                try
                {
                    result = _packagingManager.StartPackaging(productId, patchId, languageId, packagezipFilename);
                }
                catch (ArgumentNullException ex)
                {
                    result.Error = ex.Message;
                }
                // Returning inside try still runs finally, so the lock is released on every path.
                return result;
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        ///  starts the packaging of patch into a zip file, and the files are saved locally
        /// </summary>
        /// <param name="productId">The product id to which the patches are relevant</param>
        /// <param name="patchCount">Patch count to be packaged - the no of elements in the patch and languages array is the same</param>
        /// <param name="patchIds">The patches ids to be packaged</param>
        /// <param name="languages">The patch's language id represented as an int</param>
        /// <param name="packagezipFilename">the zip file where the content should be saved</param>
        /// <returns>Packaging result containing the status of the operation and a message in case of error or empty if the packager could not be initialized</returns>
        public PackagingResults StartPackagingEx(string productId, int patchCount, string[] patchIds, int[] languages, string packagezipFilename)
        {
            PackagingResults result = new PackagingResults();
            bool MonitorAcquired = false;
            try
            {
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                if (!MonitorAcquired) { throw new TimeoutException(); }
                try
                {
                    // patchCount is expected to match the lengths of patchIds and languages; they
                    // are passed on unchanged.
                    result = _packagingManager.StartPackagingEx(productId, patchCount, patchIds, languages, packagezipFilename);
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                }
                return result;
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        /// The method gets from downloader the download information and returns it to MUI
        /// </summary>
        /// <param name="patchId">The patch id string</param>
        /// <param name="languageId">The language id for the patch</param>
        /// <returns>Download information containing without the patchid download link and delta info</returns>
        public PackagingResults GetDownloadInformation(string patchId, int languageId)
        {
            PackagingResults result = new PackagingResults();
            bool MonitorAcquired = false;
            try
            {
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                if (!MonitorAcquired) { throw new TimeoutException(); }
                try
                {
                    result = _packagingManager.GetDownloadInformation(patchId, languageId);
                }
                catch (ArgumentNullException ex)
                {
                    result.Error = ex.Message;
                }
                return result;
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        /// Checks if the given patch is validated or not, the logic is too implemented in dalrotia dll
        /// </summary>
        /// <param name="patchId">Then patch id of the current patch</param>
        /// <param name="languageId">The language id string</param>
        /// <param name="installerFilePath">the path of the installer file</param>
        /// <param name="appendLogger">file logger</param>
        /// <returns>Packaging results</returns>
        public PackagingResults IsPatchSignatureValid(string patchId, int languageId, string installerFilePath, StringBuilder appendLogger)
        {
            PackagingResults result = new PackagingResults();
            bool MonitorAcquired = false;
            try
            {
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                if (!MonitorAcquired) { throw new TimeoutException(); }
                try
                {
                    result = _packagingManager.IsPatchSignatureValid(patchId, languageId, installerFilePath, appendLogger);
                }
                catch (ArgumentNullException ex)
                {
                    // The error is written to the caller's log with the "5.1_" prefix as well as
                    // being stored in the result, so appendLogger must not be null on this path.
                    appendLogger.Append("5.1_");
                    appendLogger.Append(ex.Message);

                    result.Error = ex.Message;
                }
                return result;
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        /// Always returns IntPtr.Zero; nothing is cached, and the pointer passed to the cached
        /// lookup below is ignored.
        /// </summary>
        public IntPtr InitCachedDownloadInformation(Int32 patchCount, string[] patchIdsArr, Int32[] languagesArr)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Performs a live lookup like GetDownloadInformation, with regionCode used as the language
        /// id.
        /// </summary>
        public PackagingResults GetCachedDownloadInformation(IntPtr ptr, string patchId, int regionCode)
        {
            PackagingResults result = new PackagingResults();
            bool MonitorAcquired = false;
            try
            {
                System.Threading.Monitor.TryEnter(lockPack, MAX_TIMEOUT, ref MonitorAcquired);
                if (!MonitorAcquired) { throw new TimeoutException(); }
                try
                {
                    result = _packagingManager.GetDownloadInformation(patchId, regionCode);
                }
                catch (ArgumentNullException ex)
                {
                    result.Error = ex.Message;
                }
                return result;
            }
            finally
            {
                if (MonitorAcquired) System.Threading.Monitor.Exit(lockPack);
            }
        }

        /// <summary>
        /// Empty, because InitCachedDownloadInformation allocates nothing to release.
        /// </summary>
        public void ReleasePackager(IntPtr ptr)
        {
        }
    }
}
