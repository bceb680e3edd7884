/*
 * Disposable contract for catalog metadata queries. Each method takes a catalog path, a license
 * code, a trace level and a trace file path. The parameter order differs between methods, so
 * callers must match arguments by position. ReadMetadata selects bulletins, patches and products
 * by flags and a since date. The other methods look up details for one or several patch IDs, or
 * product identifiers for several product IDs.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using System;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces
{
    public interface IMetaDataManager : IDisposable
    {
        MetadataResults ReadMetadata(
            bool getBulletins,
            bool getPatches,
            bool getProducts,
            string catalogPath,
            string licenseCode,
            int traceLevel,
            string traceFilePath,
            DateTime sinceDate);

        MetadataResults GetPatchDetails(
            string catalogPath,
            string licenseCode,
            string patchId,
            int traceLevel,
            string traceFilePath);

        PatchDetailsResults GetPatchDetailsEx(string catalogPath, string licenseCode, string[] patchIds,
            int traceLevel, string traceFilePath);

        ProductIdentifierDetails GetProductIdentifier(
            string[] productIds,
            string catalogPath,
            string licenseCode,
            int traceLevel,
            string traceFilePath);
    }
}
