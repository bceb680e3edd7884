/*
 * Contract for patch packaging: looking up download information, checking the signature of an
 * installer file, and building a package zip from one patch or from several patches across several
 * regions. Every method returns PackagingResults, and the signature check also appends step
 * markers to a caller-supplied StringBuilder.
 */
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Utils;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using ST.Deployment.Packaging;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using System.Security.Principal;
using NLog;
using System.Collections.Concurrent;
using System.Text;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Manager
{
    public interface IPackageManager
    {
        PackagingResults GetDownloadInformation(string patchId, int region);
        PackagingResults IsPatchSignatureValid(string patchId, int languageId, string installerFilePath, StringBuilder appendLogger);
        PackagingResults StartPackaging(string productId, string patchId, int languageId, string packagezipFilename);  
        PackagingResults StartPackagingEx(string productId, int patchCount, string[] patchIds, int[] regions, string packagezipFilename);   
           
    }
}
