/*
 * Contract for manifest handling: reading the manifest files, querying a component's sync state
 * against a local file, and checking the signature of a component or synchronizing it. The last
 * two take a manifest file name, a download directory and trace settings. Every call returns a
 * results object.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces
{
    public interface IManifestManager
    {
        ManifestSyncResults CheckComponentSignature(
            string componentId,
            string pathToLocalFile,
            string manifestFilename,
            string downLoadDirectory,
            int traceLevel,
            string traceFilePath);

        ManifestSyncResults GetComponentSyncInfo(string componentId, string pathToLocalFile);

        ManifestReadResults ReadManifestFiles();

        ManifestSyncResults SynchronizeComponent(
            string compId,
            string pathToLocalFile,
            string manifestFilename,
            string downLoadDirectory,
            int traceLevel,
            string traceFilePath);
    }
}
