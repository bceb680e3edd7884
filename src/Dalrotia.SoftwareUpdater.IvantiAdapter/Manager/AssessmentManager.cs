/*
 * Runs a patch scan of the local machine and turns the engine's per-machine, per-product results
 * into the product's own ScanResults model. It also looks up a patch's download method from shared
 * metadata. The constructor builds one scanner from the catalog path, license password and trace
 * settings, and Scan reuses that scanner on every call. Scan checks for administrator rights and
 * builds run parameters with two severity filters through CreateRunParameters and ConvertEnum. It
 * then hands the result to BuildProducts, which calls ExtractMissingPatches for each product that
 * has missing patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Utils;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using NLog;
using ST.Engines.Interop.Patch;
using ST.Engines.Metadata;
using PatchDetectionTestResults = Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment.PatchDetectionTestResults;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Manager
{
    /// <summary>
    /// Scans the local machine through the patch engine. The scanner is created once in the
    /// constructor and released in Dispose.
    /// </summary>
    public class AssessmentManager : IAssessmentManager, IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string catalogPath;
        private readonly string licensePassword;
        private readonly bool traceEnabled;
        private readonly string traceLogPath;
        /// <summary>
        /// Created once and shared by every Scan call on this instance, so overlapping calls would
        /// use the same engine scanner.
        /// </summary>
        private readonly PatchScanner patchScanner;
        /// <summary>
        /// Read only by getDownloadMethod.
        /// </summary>
        private MetaDataManager metaDataManager;

        public AssessmentManager(string catalogPath, string licensePassword, bool traceEnabled, string traceLogPath)
        {
            this.catalogPath = catalogPath;
            this.licensePassword = licensePassword;
            this.traceEnabled = traceEnabled;
            this.traceLogPath = traceLogPath;

            // Uses a shared metadata instance keyed by the license password. It is not disposed
            // here.
            metaDataManager = MetaDataManager.GetSharedInstance(licensePassword);
            
            ScanInitParameters scanInitParameters = new ScanInitParameters
            {
                STPatchCatalogPath = catalogPath,
                LicensingPassword = this.licensePassword,
                TraceEnabled = traceEnabled,
                TraceLogPath = this.traceLogPath
            };
            // Any exception from scanner creation leaves the constructor, since no try block
            // surrounds it.
            this.patchScanner = PatchScanner.CreatePatchScanner(scanInitParameters);
        }

        /// <summary>
        /// Needs administrator rights. Without them, or if the scan returns no machine results, the
        /// method returns an error instead of throwing.
        /// </summary>
        public ScanResults Scan(SeverityLevelEnum[] securityPatchesSeverity, SeverityLevelEnum[] nonSecurityPatchesSeverity)
        {
            // Returned on every path; on an error ProductResults is never assigned and only Error
            // is filled.
            ScanResults outputResults = new ScanResults();

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Checks the current process token, so under UAC a non-elevated process run by an
            // administrator account still fails this check.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                outputResults.Error = "Scan requires administrator privilege.";
                return outputResults;
            }

            try
            {
                ScanRunParameters scanRunParameters = this.CreateRunParameters(securityPatchesSeverity, nonSecurityPatchesSeverity);
                // Cannot be cancelled, because it always uses CancellationToken.None.
                ScanResult result = this.patchScanner.Scan(scanRunParameters, CancellationToken.None);

                // Machines exist only because AddLocalhostIfNoMachines adds the local host. An
                // empty result is treated as a failure.
                if (result.ScannedMachineResults.Count > 0)
                {
                    this.BuildProducts(result, outputResults);
                }
                else
                {
                    outputResults.Error = "Error no ScannedMachineResults found.";
                    return outputResults;
                }
            }
            catch (Exception e)
            {
                // Exceptions from building parameters, scanning or mapping results all end here
                // with the same message prefix, and any product results assigned before the throw
                // stay in place.
                outputResults.Error = "Unable to create Scanner. Error= " + e.Message;
            }
            return outputResults;
        }

        /// <summary>
        /// Flattens every machine's products into one array. Products from several machines would
        /// be joined with no machine tag, and a machine with no products adds nothing.
        /// </summary>
        private void BuildProducts(ScanResult scanResult, ScanResults result)
        {
            List<ProductScanResult> products = new List<ProductScanResult>();
            foreach (MachineResult machine in scanResult.ScannedMachineResults)
            {
                foreach (ProductResult product in machine.ProductsResult)
                {
                    ProductScanResult productResult = new ProductScanResult
                    {
                        Id = product.Id,
                        ProductName = product.ProductName,
                        InstanceName = product.InstanceName,
                        ProductRegion = product.ProductRegion,
                        CategoryId = product.CategoryId,
                        MissingPatches = Array.Empty<MissingPatch>(),
                    };
                    // Products with no missing patches keep an empty array, never null.
                    if (product.MissingPatches?.Count > 0)
                    {
                        // A null MissingPatches list makes the lifted comparison false, so that
                        // product also keeps the empty array.
                        this.ExtractMissingPatches(product, productResult);
                    }
                    // Products are added in engine order, machine by machine.
                    products.Add(productResult);
                }
            }
            result.ProductResults = products.ToArray();
        }

        /// <summary>
        /// Reads from the engine product passed first and writes into the output product passed
        /// second; the parameter names are the reverse of their types.
        /// </summary>
        private void ExtractMissingPatches(ProductResult productResult, ProductScanResult product)
        {
            var missingPatches = new List<MissingPatch>();
            foreach (var productResultMissingPatch in productResult.MissingPatches)
            {
                // Bulletin details are fixed placeholder values. They are not read from the scan
                // result.
                DalrotiaBulletinDetail bulletin = new DalrotiaBulletinDetail {
                    BulletinPage = new Uri("http://www.google.com"),
                    DatePosted = DateTime.Now,
                    DateRevised = DateTime.Now, Id = "1", Summary = "", Title = "", Patches = new List<Guid>()};
                MissingPatch missingPatch = new MissingPatch
                {
                    PatchName = productResultMissingPatch.PatchName,
                    PatchId = productResultMissingPatch.PatchSpecifier.PatchId,
                    Region = productResultMissingPatch.PatchSpecifier.Region,
                    QNumber = productResultMissingPatch.QNumber,
                    BulletinName = productResultMissingPatch.BulletinName,
                    Severity = (int)productResultMissingPatch.SeverityLevel,
                    InstallStateNote = productResultMissingPatch.InstallStateNote,
                    IsCustomPatch = productResultMissingPatch.IsCustomPatch,
                    BulletinDetails = bulletin
                };

                // Each version comes from the last file test that has one, so a later test without
                // versions keeps the earlier ones. With no file tests the field stays unset.
                foreach (var testResult in productResultMissingPatch.PatchDetectionTestResults.FileTestResults)
                {
                    // Creates the results object on the first file test and reuses it afterwards,
                    // so later tests overwrite fields on one shared object.
                    missingPatch.PatchDetectionTestResults = missingPatch.PatchDetectionTestResults ?? new PatchDetectionTestResults();
                    if (testResult.PatchFileVersionFound != null)
                    {
                        // Copies the four version parts into a new product-side object instead of
                        // keeping the engine's version instance.
                        missingPatch.PatchDetectionTestResults.PatchFileVersionFound = new PatchFileVersion
                        {
                            Major = testResult.PatchFileVersionFound.Major,
                            Minor = testResult.PatchFileVersionFound.Minor,
                            Build = testResult.PatchFileVersionFound.Build,
                            Revision = testResult.PatchFileVersionFound.Revision
                        };
                    }
                    if (testResult.PatchFileVersionNeeded != null)
                    {
                        missingPatch.PatchDetectionTestResults.PatchFileVersionNeeded = new PatchFileVersion
                        {
                            Major = testResult.PatchFileVersionNeeded.Major,
                            Minor = testResult.PatchFileVersionNeeded.Minor,
                            Build = testResult.PatchFileVersionNeeded.Build,
                            Revision = testResult.PatchFileVersionNeeded.Revision
                        };
                    }
                }

                missingPatches.Add(missingPatch);

            }
            // Replaces the empty array BuildProducts assigned. Output order follows the engine's
            // missing-patch order.
            product.MissingPatches = missingPatches.ToArray();
        }

        private ScanRunParameters CreateRunParameters(SeverityLevelEnum[] securityPatchesSeverity, SeverityLevelEnum[] nonSecurityPatchesSeverity)
        {
            // Built fresh on each Scan call, so filters from one call never carry over to the
            // next.
            ScanRunParameters runParameters = new ScanRunParameters();
            var serializedContent = Core.Utils.Helper.SerializeObject("Token content.");
            runParameters.CompletionToken = new CompletionToken(serializedContent);
            // Each security class gets its own severity filter. Both filters are always added,
            // even if an input array is empty.
            runParameters.NumberOfThreads = 2;
            runParameters.AddLocalhostIfNoMachines = true;

            // For example, a security array of Critical and Important becomes engine levels
            // Critical and Important for PatchType.Security only.
            var filterForSecurity = new PatchTypeSeverityFilter() { PatchType = PatchType.Security, SeverityLevels = this.ConvertEnum(securityPatchesSeverity) };
            var filterForNonSecurity = new PatchTypeSeverityFilter() { PatchType = PatchType.NonSecurityHotfix, SeverityLevels = this.ConvertEnum(nonSecurityPatchesSeverity) };

            // The security filter is listed first, then the non-security hotfix filter.
            runParameters.PatchTypeSeverityFilters = new List<PatchTypeSeverityFilter>() { filterForSecurity, filterForNonSecurity };

            return runParameters;
        }

        /// <summary>
        /// Maps product severities to engine severities one for one. Values not listed are dropped
        /// silently, and a null array throws.
        /// </summary>
        private ST.Engines.Interop.Patch.SeverityLevel[] ConvertEnum(SeverityLevelEnum[] securityPatchesSeverity)
        {
            List<ST.Engines.Interop.Patch.SeverityLevel> list = new List<ST.Engines.Interop.Patch.SeverityLevel>();
            // Duplicates and input order are kept. For example, Low, Critical, Low maps to Low,
            // Critical, Low.
            foreach (var item in securityPatchesSeverity)
            {
                // The switch has no default, so any enum value outside the five cases adds
                // nothing.
                switch (item)
                {
                    case SeverityLevelEnum.Critical:
                        list.Add(ST.Engines.Interop.Patch.SeverityLevel.Critical);
                        break;
                    case SeverityLevelEnum.Important:
                        list.Add(ST.Engines.Interop.Patch.SeverityLevel.Important);
                        break;
                    case SeverityLevelEnum.Moderate:
                        list.Add(ST.Engines.Interop.Patch.SeverityLevel.Moderate);
                        break;
                    case SeverityLevelEnum.Low:
                        list.Add(ST.Engines.Interop.Patch.SeverityLevel.Low);
                        break;
                    case SeverityLevelEnum.All:
                        list.Add(ST.Engines.Interop.Patch.SeverityLevel.All);
                        break;
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads the first language download's method. Any failure, including a null detail or an
        /// empty download list, is logged and returns 1.
        /// </summary>
        public int getDownloadMethod(Guid patchGuid)
        {
            try
            {
                // LanguageDownloads[0] throws if the list is empty, and the null-conditionals give
                // a null int for a missing detail or download.
                var downloadMethod = this.metaDataManager.GetPatchDetailWithID(patchGuid)
                    ?.LanguageDownloads[0]?.DownloadMethod;
                // Casting a null nullable int throws InvalidOperationException, which the catch
                // below turns into 1.
                return (int) downloadMethod;
            }
            catch (Exception ex)
            {
                // Logged at Debug level only, so callers see just the fallback value.
                Logger.Debug("Download Method Error: " + patchGuid, ex);
                return 1;
            }
        }

        public void Dispose()
        {
            // Releases only the scanner. The shared metadata instance stays with whoever else
            // holds it.
            patchScanner?.Dispose();
            GC.SuppressFinalize(this);
        }

    }
}
