/*
 * Defines patch packaging and download-information calls. InitCachedDownloadInformation returns a
 * handle that GetCachedDownloadInformation reads from and ReleasePackager frees, so cached lookups
 * follow an init, read, release order.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using System;
using System.Text;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces
{
    public interface IPackaging
    {
        PackagingResults StartPackaging(
            string productId,
            string patchId,
            int languageId,
            string packagezipFilename);

        PackagingResults StartPackagingEx(
            string productId,
            int patchCount,
            string[] patchIds,
            int[] regions,
            string packagezipFilename);

        PackagingResults IsPatchSignatureValid(
            string patchId,
            int languageId,
            string installerFilePath,
            StringBuilder appendLogger);

        /// <summary>
        /// ptr must be a handle from InitCachedDownloadInformation that has not yet been passed to
        /// ReleasePackager.
        /// </summary>
        PackagingResults GetCachedDownloadInformation(
            IntPtr ptr,
            string patchId,
            int regionCode);

        PackagingResults GetDownloadInformation(string patchId, int region);
        IntPtr InitCachedDownloadInformation(
            int patchCount,
            string[] patchIds,
            int[] regions);

        void ReleasePackager(IntPtr ptr);
    }
}
