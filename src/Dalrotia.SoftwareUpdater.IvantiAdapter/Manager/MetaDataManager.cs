/*
 * Wraps one shared metadata exporter and turns its catalog, patch, bulletin and product records
 * into the program's own result types. GetSharedInstance builds the single manager and its
 * exporter under a static lock, using the trace level and paths taken from ProductInfo. The
 * instance queries take the same lock and all run against that one exporter. Exporter failures are
 * mostly caught and written into the result's Error text, while missing or unusable arguments
 * throw ArgumentNullException. Dispose releases the exporter and clears the shared instance, so
 * the next GetSharedInstance call builds a new manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Utils;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using ST.Engines.Metadata;
using Dalrotia.SoftwareUpdater.Core;
using System.Globalization;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Manager
{
    public class MetaDataManager : IMetaDataManager, IDisposable
    {
        /// <summary>
        /// Error level only; it is stored as an int and cast back to SourceLevels when an exporter
        /// is created.
        /// </summary>
        private static readonly int traceLevel = (int) System.Diagnostics.SourceLevels.Error;
        /// <summary>
        /// Read once from ProductInfo when the type is first used, as is the catalog path below;
        /// both are used only by GetSharedInstance.
        /// </summary>
        private static readonly string traceFilePath = ProductInfo.ShavlikMetTraceFilePath;
        private static readonly string catalogPath = ProductInfo.ShavlikCatalogPath;
        /// <summary>
        /// One lock for creating the shared instance, for every instance query and for Dispose, so
        /// exporter calls from this class never overlap; GetCatalogReleaseDetails does not take it.
        /// </summary>
        private static readonly object _lockManiSync = new Object();
        /// <summary>
        /// Null until the first GetSharedInstance call, and null again after Dispose.
        /// </summary>
        private static MetaDataManager metaDataManager;

        private string licenseCode;
        /// <summary>
        /// Set only by GetSharedInstance; an instance made directly through the internal
        /// constructor keeps it null, which Dispose tolerates through its null-conditional call.
        /// </summary>
        private MetadataExporter metaDataExporter;

        /// <summary>
        /// Leaves both fields unset; GetSharedInstance fills them with an object initializer.
        /// </summary>
        internal MetaDataManager()
        {}

        /// <summary>
        /// The license code is checked on every call, but it is used only on the first one: after
        /// calls with "A" and then "B", both return the manager and exporter that were built with
        /// "A".
        /// </summary>
        public static MetaDataManager GetSharedInstance(string licenseCode)
        {
            lock (_lockManiSync)
            {
                if (string.IsNullOrEmpty(licenseCode))
                {
                    throw new ArgumentNullException(nameof(licenseCode));
                }

                if (metaDataManager == null)
                {
                    // If MetadataExporter.Create throws, the exception reaches the caller and the
                    // field stays null, so a later call tries again.
                    metaDataManager = new MetaDataManager
                    {
                        licenseCode = licenseCode,
                        metaDataExporter = MetadataExporter.Create((System.Diagnostics.SourceLevels) traceLevel, traceFilePath, catalogPath, licenseCode.MakeSecureString())
                    };
                }

                return metaDataManager;
            }
        }

        /// <summary>
        /// Static and lock-free: it builds its own exporter from the arguments, queries it once and
        /// disposes it through the using block, leaving the shared instance untouched.
        /// </summary>
        public static CatalogReleaseDetails GetCatalogReleaseDetails(string catalogPath, string licenseCode, int traceLevel, string traceFilePath)
        {
            if (string.IsNullOrEmpty(licenseCode) || string.IsNullOrEmpty(catalogPath))
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }

            // Returned as it is, with only Error set, when either creation or the query fails.
            var result = new CatalogReleaseDetails();

            try
            {
                using (var metaDataExporter = MetadataExporter.Create((System.Diagnostics.SourceLevels) traceLevel, traceFilePath, catalogPath, licenseCode.MakeSecureString()))
                {
                    // The inner catch covers failures of the query; the outer one covers failures
                    // to create the exporter or to dispose it at the end of the using block. The
                    // two error prefixes tell these cases apart.
                    try
                    {
                        var catalogReleaseDetail = metaDataExporter.FindCatalogReleaseDetail();

                        result = new CatalogReleaseDetails
                        {
                            BuiltDateString = catalogReleaseDetail.DateTimeBuilt.ToString(CultureInfo.InvariantCulture),
                            CatalogVersion = catalogReleaseDetail.CatalogVersion.ToString(),
                            Error = string.Empty
                        };
                    }
                    catch (Exception exception)
                    {
                        result.Error = $"Error getting release details: { exception.Message }";
                    }
                }
            }
            catch (Exception exception)
            {
                result.Error = $"Error creating metadata explorer object: { exception.Message }";
            }

            return result;
        }

        /// <summary>
        /// Takes the lock and queries the shared exporter for one patch. The patch id has to be
        /// text that Guid.TryParse accepts; other text throws ArgumentNullException with a
        /// conversion message instead of returning an error result.
        /// </summary>
        public MetadataResults GetPatchDetails(string catalogPath, string licenseCode, string patchId, int traceLevel, string traceFilePath)
        {
            lock (_lockManiSync)
            {
                if (string.IsNullOrEmpty(licenseCode) || string.IsNullOrEmpty(catalogPath) || string.IsNullOrEmpty(patchId))
                {
                    throw new ArgumentNullException(nameof(licenseCode));
                }

                Guid catPatchId;
                if (string.IsNullOrEmpty(patchId) || !Guid.TryParse(patchId, out catPatchId))
                {
                    throw new ArgumentNullException(nameof(patchId), @"Failed to convert the patch Id");
                }

                var result = new MetadataResults();
                try
                {
                    PatchDetail93 shavlikPatchDetail = null;
                    // A lookup failure is only recorded, and the detail stays null, so the caller
                    // gets an Error and no PatchDetails rather than an exception.
                    try
                    {
                        shavlikPatchDetail = metaDataExporter.FindPatchDetail(catPatchId);
                    }
                    catch (Exception exception)
                    {
                        result.Error = $"GetPatchDetails failed: { exception.Message }";
                    }

                    if (shavlikPatchDetail != null)
                    {
                        // Any exception thrown while mapping, for example from ToString on a null
                        // Url, falls to the outer catch, which replaces Error with its own
                        // message.
                        var languageDownloadInfos = new List<LanguageDownloadInfo>();

                        foreach (var languageDownload in shavlikPatchDetail.LanguageDownloads)
                        {
                            languageDownloadInfos.Add(new LanguageDownloadInfo
                            {
                                LanguageId = languageDownload.LanguageId,
                                ShavlikFilename = languageDownload.ShavlikFileName,
                                Url = languageDownload.Url.ToString(),
                                DownloadSize = languageDownload.Size
                            });
                        }

                        // CveIds stays null when the exporter gives none, instead of becoming an
                        // empty array.
                        result.PatchDetails = new PatchDetails
                        {
                            Id = shavlikPatchDetail.Uid.ToString(),
                            Name = shavlikPatchDetail.Name,
                            IsDownloadable = shavlikPatchDetail.IsDownloadable,
                            KBNumber = shavlikPatchDetail.KBNumber,
                            PatchType = shavlikPatchDetail.PatchType,
                            CveIds = shavlikPatchDetail.CveIds?.ToArray(),
                            IsSignedByVendor = shavlikPatchDetail.IsSignedByVendor,
                            DateReleased = shavlikPatchDetail.DateReleased,
                            LanguageDownloads = languageDownloadInfos.ToArray()
                        };
                    }
                }
                catch (Exception exception)
                {
                    result.Error = $"Error creating metadata explorer object: { exception.Message }";
                }

                return result;
            }
        }

        /// <summary>
        /// Batch form of GetPatchDetails. Ids that are not Guids are skipped without any message. A
        /// failed lookup sets Error and the loop carries on, so only the last failure's text
        /// remains. For example, ["x", g1, g2] with g2 failing gives one PatchDetails entry and the
        /// Error from g2. Found patches keep their input order, and a repeated id is returned
        /// twice.
        /// </summary>
        public PatchDetailsResults GetPatchDetailsEx(string catalogPath, string licenseCode, string[] patchIds, int traceLevel, string traceFilePath)
        {
            lock (_lockManiSync)
            {
                if (string.IsNullOrEmpty(licenseCode) || string.IsNullOrEmpty(catalogPath))
                {
                    throw new ArgumentNullException(nameof(licenseCode));
                }

                // An empty array throws as well, with the parameter name "patchId".
                if (patchIds == null || patchIds.Count() == 0)
                {
                    throw new ArgumentNullException("patchId", "No patchIds provided");
                }

                var result = new PatchDetailsResults();
                try
                {
                    var patchDetailsList = new List<PatchDetails>();
                    Guid catPatchId;
                    foreach (var patchId in patchIds)
                    {
                        if (Guid.TryParse(patchId, out catPatchId))
                        {
                            PatchDetail93 shavlikPatchDetail = null;
                            try
                            {
                                shavlikPatchDetail = metaDataExporter.FindPatchDetail(catPatchId);
                            }
                            catch (Exception exception)
                            {
                                result.Error = $"FindPatchDetail failed: { exception.Message }";
                            }

                            if (shavlikPatchDetail != null)
                            {
                                var patchDetail = new PatchDetails
                                {
                                    Id = shavlikPatchDetail.Uid.ToString(),
                                    Name = shavlikPatchDetail.Name,
                                    IsDownloadable = shavlikPatchDetail.IsDownloadable,
                                    KBNumber = shavlikPatchDetail.KBNumber,
                                    PatchType = shavlikPatchDetail.PatchType,
                                    CveIds = shavlikPatchDetail.CveIds?.ToArray(),
                                    IsSignedByVendor = shavlikPatchDetail.IsSignedByVendor,
                                    DateReleased = shavlikPatchDetail.DateReleased,
                                    LanguageDownloads = shavlikPatchDetail.LanguageDownloads.Select(lang => new LanguageDownloadInfo
                                                        {
                                                            LanguageId = lang.LanguageId,
                                                            ShavlikFilename = lang.ShavlikFileName,
                                                            Url = lang.Url.ToString(),
                                                            DownloadSize = lang.Size
                                                        }).ToArray()
                                };

                                patchDetailsList.Add(patchDetail);
                            }
                        }
                    }

                    result.PatchDetails = patchDetailsList.ToArray();
                }
                catch (MetadataException exception)
                {
                    result.Error = $"Error creating metadata explorer object: { exception.Message }";
                }

                return result;
            }
        }

        /// <summary>
        /// For each product id it climbs product, version, family and vendor by following each
        /// record's ParentId. A failed step adds a line to Error and skips that product only. There
        /// is no argument check, so a null productIds array throws from the foreach.
        /// </summary>
        public ProductIdentifierDetails GetProductIdentifier(string[] productIds, string catalogPath, string licenseCode, int traceLevel, string traceFilePath)
        {
            lock (_lockManiSync)
            {
                var result = new ProductIdentifierDetails();
                try
                {
                    result.ProductIdentifierlist = new ProductIdentifierlist
                    {
                        Identifierdetails = new List<IdentifierDetails>()
                    };

                    // GetProductDetail parses the id with uint.Parse, whose FormatException or
                    // OverflowException (for "abc" or "-1") is not a MetadataException, so it
                    // leaves this method and aborts the whole call.
                    foreach (var productId in productIds)
                    {
                        var productDetail = GetProductDetail(result, metaDataExporter, productId);
                        if (productDetail == null)
                            continue;

                        var versionId = productDetail.ParentId;
                        var versionDetail = GetVersionDetail(result, metaDataExporter, versionId);
                        if (versionDetail == null)
                            continue;

                        var familyId = versionDetail.ParentId;
                        var familyDetail = GetFamilyDetail(result, metaDataExporter, familyId);
                        if (familyDetail == null)
                            continue;

                        var vendorId = familyDetail.ParentId;
                        var vendorDetail = GetVendorDetail(result, metaDataExporter, vendorId);
                        if (vendorDetail == null)
                            continue;

                        // Only products whose full chain resolves are added; the numeric ids are
                        // stored as decimal strings.
                        result.ProductIdentifierlist.Identifierdetails.Add(new IdentifierDetails
                        {
                            ProductId = productId,
                            VersionId = versionId.ToString(),
                            FamilyId = familyId.ToString(),
                            VendorId = vendorId.ToString()
                        });
                    }
                } catch (MetadataException exception)
                {
                    result.Error = $"Error creating metadata explorer object: { exception.Message }";
                }

                return result;
            }
        }

        /// <summary>
        /// The four helpers below share one pattern: return the detail, or on MetadataException
        /// append a message to result.Error and return null so the caller skips that product. Any
        /// other exception passes through.
        /// </summary>
        private VendorDetail GetVendorDetail(ProductIdentifierDetails result, MetadataExporter metadataExporter, uint vendorId)
        {
            try
            {
                return metadataExporter.FindVendorDetail(vendorId);
            }
            catch (MetadataException metadataException)
            {
                result.Error += $"Failed to get the ST_VendorDetail for vendorId {vendorId}: {metadataException.Message}";
            }

            return null;
        }

        private FamilyDetail GetFamilyDetail(ProductIdentifierDetails result, MetadataExporter metadataExporter, uint familyId)
        {
            try
            {
                return metadataExporter.FindFamilyDetail(familyId);
            }
            catch (MetadataException metadataException)
            {
                result.Error += $"Failed to get the ST_FamilyDetail for familyId {familyId}: {metadataException.Message}\n";
            }

            return null;
        }

        private VersionDetail GetVersionDetail(ProductIdentifierDetails result, MetadataExporter metadataExporter, uint versionId)
        {
            try
            {
                return metadataExporter.FindVersionDetail(versionId);
            }
            catch (MetadataException metadataException)
            {
                result.Error += $"Failed to get the ST_VersionDetail for versionId {versionId}: {metadataException.Message}\n";
            }

            return null;
        }

        private ProductDetail GetProductDetail(ProductIdentifierDetails result, MetadataExporter metadataExporter, string productId)
        {
            try
            {
                // A non-numeric or out-of-range id throws here before the exporter is called, and
                // the catch below does not handle it.
                return metadataExporter.FindProductDetail(uint.Parse(productId));
            }
            catch (MetadataException exception)
            {
                result.Error += $"Failed to get the ST_ProductDetail for productId {productId}: {exception.Message}\n";
            }

            return null;
        }

        /// <summary>
        /// Reads the selected sections in a fixed order: bulletins, then patches, then products,
        /// all changed since sinceDate. The first section that fails stops the rest; arrays already
        /// filled stay set. For example, with bulletins and products requested, a bulletin failure
        /// returns with Error set and ChangedProducts never assigned.
        /// </summary>
        public MetadataResults ReadMetadata(bool getBulletins, bool getPatches, bool getProducts, string catalogPath, string licenseCode, int traceLevel, string traceFilePath, DateTime sinceDate)
        {
            lock (_lockManiSync)
            {
                if (string.IsNullOrEmpty(licenseCode))
                {
                    throw new ArgumentNullException(nameof(licenseCode), @"No licence code provided");
                }

                if (string.IsNullOrEmpty(catalogPath))
                {
                    throw new ArgumentNullException(nameof(catalogPath), @"No catalog path provided");
                }

                var result = new MetadataResults();
                try
                {
                    if (getBulletins && !GetBullettins(result, metaDataExporter, sinceDate)) return result;
                    if (getPatches && !GetPatches(result, metaDataExporter, sinceDate)) return result;
                    if (getProducts && !GetProducts(result, metaDataExporter, sinceDate)) return result;
                }
                catch (Exception exception)
                {
                    result.Error = $"Error creating metadata explorer object: { exception.Message }";
                }

                return result;
            }
        }

        /// <summary>
        /// All or nothing: an exception for any product discards the list built so far,
        /// ChangedProducts stays unassigned, and the method returns false.
        /// </summary>
        private bool GetProducts(MetadataResults result, MetadataExporter metadataExporter, DateTime sinceDate)
        {
            bool processOk = true;
            try
            {
                List<PatchProduct> patchProducts = new List<PatchProduct>();
                foreach (var productDetailId in metadataExporter.FindProductIdsChangedSince(sinceDate))
                {
                    var productDetail = metadataExporter.FindProductDetail(productDetailId);
                    var patchProduct = new PatchProduct
                    {
                        ProductName = productDetail.ProductName,
                        ProductId = int.Parse(productDetail.ProductId.ToString()),
                        ParentId = int.Parse(productDetail.ParentId.ToString()),
                        CreatedDateShavlik = productDetail.CreatedDate.ToString(CultureInfo.InvariantCulture),
                        LifeCycleUrl = productDetail.LifecycleUrl?.ToString(),
                        Architectures = productDetail.Architectures.ToArray(),
                        ServicepackLevels = productDetail.ServicePackLevels.Select(srvLevel93 => new ServicepackLevel
                        {
                            ServicePackName = srvLevel93.ServicePackName,
                            ServicePackId = srvLevel93.ServicePackUid.ToString(),
                            ServicePackOrdinal = srvLevel93.ServicePackOrdinal,
                            EndOfLifeDate = DateTimeHelper.ShavlikDateToString(srvLevel93.EndOfLifeDate),
                            CreatedDateShavlik = DateTimeHelper.ShavlikDateToString(srvLevel93.CreatedDate),
                            UpdatedDateShavlik = DateTimeHelper.ShavlikDateToString(srvLevel93.UpdatedDate)
                        }).ToArray()
                    };
                    patchProducts.Add(patchProduct);
                }

                result.ChangedProducts = patchProducts.ToArray();
            }
            catch (Exception exception)
            {
                result.Error = $"GetProductIdsChangedSince failed: { exception.Message }";
                processOk = false;
            }

            return processOk;
        }

        /// <summary>
        /// All or nothing like GetProducts: any exception while looking up or copying a patch
        /// leaves ChangedPatchesDetails unassigned and returns false.
        /// </summary>
        private bool GetPatches(MetadataResults result, MetadataExporter metadataExporter, DateTime sinceDate)
        {
            bool processOk = true;

            try
            {
                List<DalrotiaPatchDetail93> patchDetails = new List<DalrotiaPatchDetail93>();
                foreach (var changedPatchUid in metadataExporter.FindPatchesChangedSince(sinceDate))
                {
                    var patchDetail = metadataExporter.FindPatchDetail(changedPatchUid);

                    // Local patches are left out of the changed-patch results.
                    if (patchDetail.PatchType == PatchType.LocalPatch)
                    {
                        continue;
                    }

                    var dalrotiaPatchDetail93 = new DalrotiaPatchDetail93
                    {
                        CveIds = patchDetail.CveIds?.ToArray(),
                        DateReleased = patchDetail.DateReleased,
                        DateUpdated = patchDetail.DateUpdated,
                        InformationalComment = patchDetail.InformationalComment,
                        IsDeployable = patchDetail.IsDeployable,
                        IsDownloadable = patchDetail.IsDownloadable,
                        IsSignedByVendor = patchDetail.IsSignedByVendor,
                        KBNumber = patchDetail.KBNumber,
                        Name = patchDetail.Name,
                        PatchType = patchDetail.PatchType,
                        ReplacementPatches = patchDetail.ReplacementPatches,
                        Severity = patchDetail.Severity,
                        Uid = patchDetail.Uid,
                        Uninstallable = patchDetail.Uninstallable
                    };

                    patchDetails.Add(dalrotiaPatchDetail93);
                }

                result.ChangedPatchesDetails = patchDetails.ToArray();
            }
            catch (Exception exception)
            {
                result.Error = $"GetPatchesChangedSince failed: { exception.Message }";
                processOk = false;
            }

            return processOk;
        }

        private bool GetBullettins(MetadataResults result, MetadataExporter metadataExporter, DateTime sinceDate)
        {
            bool processOk = true;

            try
            {
                // Select is lazy; the ToArray call below forces every FindBulletinDetail lookup,
                // so a failing lookup is thrown inside this try and caught here.
                var changedBulletinDetailIDs = metadataExporter.FindBulletinsChangedSince(sinceDate);
                result.ChangedBulletinDetails = changedBulletinDetailIDs.Select(metadataExporter.FindBulletinDetail).Select(changedBulletinDetail => new DalrotiaBulletinDetail
                {
                    Id = changedBulletinDetail.Id,
                    Title = changedBulletinDetail.Title,
                    Summary = changedBulletinDetail.Summary,
                    BulletinPage = changedBulletinDetail.BulletinPage,
                    DatePosted = changedBulletinDetail.DatePosted,
                    DateRevised = changedBulletinDetail.DateRevised,
                    Patches = changedBulletinDetail.Patches
                }).ToArray();
            }
            catch (Exception exception)
            {
                result.Error = $"GetBulletinsChangedSince failed: { exception.Message }";
                processOk = false;
            }

            return processOk;
        }

        /// <summary>
        /// Returns null on any failure; GetBullettinsViaID already turns exporter errors into null,
        /// and this catch also covers anything else.
        /// </summary>
        public BulletinDetail GetBulletinWithID(string bulletID)
        {
            lock (_lockManiSync)
            {
                try
                {
                    return GetBullettinsViaID(metaDataExporter, bulletID);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// No catch here: exporter exceptions reach the caller, and the exporter's own
        /// PatchDetail93 is returned unmapped.
        /// </summary>
        public PatchDetail93 GetPatchDetailWithID(Guid patchUid)
        {
            lock (_lockManiSync)
            {
                return metaDataExporter.FindPatchDetail(patchUid);
            }
        }

        private BulletinDetail GetBullettinsViaID(MetadataExporter metadataExporter, string id)
        {
            try
            {
                return metadataExporter.FindBulletinDetail(id);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clears the shared instance whichever manager is disposed, and swallows any exception
        /// from disposing the exporter. A caller that keeps a reference still holds the disposed
        /// exporter; the next GetSharedInstance builds a fresh manager and exporter.
        /// </summary>
        public void Dispose()
        {
            lock (_lockManiSync)
            {
                try
                {
                    metaDataExporter?.Dispose();
                    metaDataManager = null;
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
