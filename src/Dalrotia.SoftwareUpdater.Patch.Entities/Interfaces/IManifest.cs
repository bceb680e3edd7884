/*
 * Defines manifest work: reading every manifest component, then checking, querying or
 * synchronizing one component against a local file path, each returning ManifestSyncResults.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces
{
    public interface IManifest
    {
        ManifestReadResults ReadManifests();

        ManifestSyncResults CheckComponentSignature(
            string componentId,
            string pathToLocalFile);

        ManifestSyncResults GetComponentSyncInfo(
            string componentId,
            string pathToLocalFile);

        ManifestSyncResults SynchronizeComponent(
            string componentId,
            string pathToLocalFile);
    }
}
