/*
 * Defines disposable access to patch metadata: reads filtered by kind and modification date, patch
 * detail lookups by id, catalog release details and product identifiers.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using ST.Engines.Metadata;
using System;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces
{
    public interface IMetadata : IDisposable
    {
        MetadataResults ReadMetadata(bool showBulletins, bool showPatches, bool showProducts, DateTime modifiedSince);
        MetadataResults GetPatchDetails(string patchId);
        PatchDetailsResults GetPatchDetailsEx(string[] patchIds);
        CatalogReleaseDetails GetCatalogReleaseDetails();
        ProductIdentifierDetails GetProductIndentifier(string[] productIds);
    }
}
