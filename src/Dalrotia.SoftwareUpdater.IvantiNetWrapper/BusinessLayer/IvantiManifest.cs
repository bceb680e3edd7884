using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest;
using NLog;
using System;

namespace Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer
{
    /// <summary>
    /// Communication implementation between Dalrotia MUI and IvantiNetAdapter
    /// </summary>
    public class IvantiManifest : IManifest
    {
        private string _manifesFileName;
        private ManifestManager _manifestManager;
        private string _downloadDirectory = ProductInfo.ShavlikFolderPath;
        /// <summary>
        /// The trace level is set to -1 (all bits, PatchTraceLevelEnum.All), and is passed on as
        /// that raw int to every manager call.
        /// </summary>
        private PatchTraceLevelEnum _traceLevel = PatchTraceLevelEnum.All;
        private string _traceFilePath = ProductInfo.ShavlikSynTraceFilePath;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When the download directory is omitted or empty, the product's default folder is used as
        /// it stands, without a trailing separator being added.
        /// </summary>
        public IvantiManifest(string manifestFileName, string downloadDirectory = null)
        {
            _manifesFileName = manifestFileName;

            if (!string.IsNullOrEmpty(downloadDirectory))
            {
                _downloadDirectory = downloadDirectory;

                // A trailing separator is ensured so the manager can append file names directly;
                // for example "C:\\dl" becomes "C:\\dl/".
                if (!_downloadDirectory.EndsWith("/") && !_downloadDirectory.EndsWith("\\"))
                {
                    _downloadDirectory += "/";
                }
            }            
            _manifestManager = new ManifestManager(_manifesFileName, _downloadDirectory, _traceFilePath);
        }

        /// <summary>
        /// Checks the component for new data from the server.
        /// </summary>
        public ManifestSyncResults CheckComponentSignature(string componentId, string pathToLocalFile)
        {
            // Starting from an empty result means a caller always gets an object back, carrying
            // only Error when the manager rejects a null argument.
            ManifestSyncResults result = new ManifestSyncResults();

            try
            {
                result = _manifestManager.CheckComponentSignature(componentId, pathToLocalFile, _manifesFileName, _downloadDirectory, (int) _traceLevel, _traceFilePath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Synchronize the specified component against the server. If necessary download new data. (either complete catalog or only HMP manifest)
        /// </summary>
        public ManifestSyncResults SynchronizeComponent(string componentId, string pathToLocalFile)
        {
            ManifestSyncResults result = new ManifestSyncResults();

            try
            {
                // The manifest name, directory and trace settings fixed at construction are passed
                // on every call, along with the per-call component and local path.
                result = _manifestManager.SynchronizeComponent(componentId, pathToLocalFile, _manifesFileName, _downloadDirectory, (int) _traceLevel, _traceFilePath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Retrieves the component informations (Component id, last update time).
        /// </summary>
        public ManifestSyncResults GetComponentSyncInfo(string componentId, string pathToLocalFile)
        {
            ManifestSyncResults result = new ManifestSyncResults();

            try
            {
                // Unlike the check and sync calls, this one passes only the component id and local
                // path.
                result = _manifestManager.GetComponentSyncInfo(componentId, pathToLocalFile);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        ///this function will only read the manifests xml files for what the product has in its catalog
        /// </summary>
        /// <returns>Manifest Read Results will be returned , populates with info or empty on error</returns>
        public ManifestReadResults ReadManifests()
        {
            // Assigned in both branches, so a new result is built only when the read fails.
            ManifestReadResults result;

            try
            {
                result = _manifestManager.ReadManifestFiles();
            }
            catch (ArgumentNullException ex)
            {
                result = new ManifestReadResults();
                result.Error = ex.Message;
            }

            return result;
        }
    }
}
