using System;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;

namespace Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer
{
    using Dalrotia.SoftwareUpdater.Core;
    using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;

    /// <summary>
    /// Special communication interface betwen DalroTia MUI and and IvantNetAdapter and Ssm6libNet
    /// </summary>
    public class IvantiMetadata : IMetadata, IDisposable
    {
        /// <summary>
        /// Only the two-argument constructor sets the catalog path; the one-argument constructor
        /// obtains the metadata manager, the two-argument one leaves it to the first call.
        /// </summary>
        private string _catalogPath;
        private string _licensingPassword;
        private string _logResultXmlFilename;
        private PatchTraceLevelEnum _traceLevel;
        private MetaDataManager _metaDataManager;
        /// <summary>
        /// Trace level stays at its default value, and all metadata calls log to this fixed trace
        /// file.
        /// </summary>
        private string _traceLogPath = ProductInfo.ShavlikMetTraceFilePath;

        /// <summary>
        /// The shared metadata manager, obtained here when no constructor did; an empty licence
        /// code throws the argument-null exception that the calls report in Error.
        /// </summary>
        private MetaDataManager Manager => _metaDataManager ?? (_metaDataManager = MetaDataManager.GetSharedInstance(_licensingPassword));

        /// <summary>
        /// Constructor for IvantiCommunication
        /// </summary>
        /// <param name="licensingPwd">licensing password</param>
        /// <param name="catalogPath">path to catalog</param>
        public IvantiMetadata(string licensingPwd, string catalogPath)
        {
            // The same Kdec suffix is appended here as in the assessment, so both classes derive
            // the same combined password from the same input.
            _licensingPassword = licensingPwd + new Kdec().Fetch();
            _catalogPath = catalogPath;
        }

        /// <summary>
        /// UI constructor for IvantiCommunication
        /// </summary>
        /// <param name="licensingPwd">licensing password</param>
        public IvantiMetadata(string licensingPwd)
        {
            // The manager is looked up by the combined password, so instances built from the same
            // input share one manager.
            _licensingPassword = licensingPwd + new Kdec().Fetch();
            //we cannot pass the _catalogPath for the Cache Manager, because it will give an argument exception thus we need to make a generic constructor to load only the Logging
            _metaDataManager = MetaDataManager.GetSharedInstance(_licensingPassword);
        }

        /// <summary>
        /// Nothing is released here; the shared metadata manager is disposed through the
        /// assessment.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// The main difference is that GetCatalogReleaseDetails uses the Dalrotia overloaded object comparison module instead of smb6libnet's GetCatalogReleaseDetails module.
        /// </summary>
        /// <returns>the catalog release details, or an object holding the error message occurred.</returns>
        public CatalogReleaseDetails GetCatalogReleaseDetails()
        {
            CatalogReleaseDetails result = new CatalogReleaseDetails();

            try
            {
                // A static call that needs no manager instance, so it runs even when the
                // one-argument constructor was not used.
                return MetaDataManager.GetCatalogReleaseDetails(_catalogPath, _licensingPassword, (int)_traceLevel, _traceLogPath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The main difference is that GetPatchDetails uses the Dalrotia overloaded object comparison module instead of smb6libnet's GetPatchDetails module.
        /// </summary>
        public MetadataResults GetPatchDetails(string patchId)
        {
            MetadataResults result = new MetadataResults();

            try
            {
                // The manager's result is returned directly; the local result is used only when a
                // null argument is reported.
                return Manager.GetPatchDetails(_catalogPath, _licensingPassword, patchId, (int)_traceLevel, _traceLogPath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The main difference is that GetPatchDetailsEx uses the Dalrotia overloaded object comparison module instead of smb6libnet's GetPatchDetailsEx module.
        /// </summary>
        public PatchDetailsResults GetPatchDetailsEx(string[] patchIds)
        {
            PatchDetailsResults result = new PatchDetailsResults();

            try
            {
                result = Manager.GetPatchDetailsEx(_catalogPath, _licensingPassword, patchIds, (int)_traceLevel, _traceLogPath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Gets Product information by product identifier.
        /// </summary>
        /// <param name="productIds">ProductIds</param>
        public ProductIdentifierDetails GetProductIndentifier(string[] productIds)
        {
            ProductIdentifierDetails result = new ProductIdentifierDetails();

            try
            {
                // The product ids come first here, before the catalog path and password, unlike
                // the other metadata calls.
                result = Manager.GetProductIdentifier(productIds, _catalogPath, _licensingPassword, (int)_traceLevel, _traceLogPath);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The main difference is that ReadMetadata uses the Dalrotia overloaded object comparison module instead of smb6libnet's ReadMetadata module.
        /// </summary>
        public MetadataResults ReadMetadata(bool showBulletins, bool showPatches, bool showProducts, DateTime modifiedSince)
        {
            MetadataResults result = new MetadataResults();

            try
            {
                // modifiedSince is forwarded unchanged, so its meaning as a filter is decided by
                // the manager.
                result = Manager.ReadMetadata(showBulletins, showPatches, showProducts, _catalogPath, _licensingPassword, (int)_traceLevel, _traceLogPath, modifiedSince);
            }
            catch (ArgumentNullException ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }
    }
}
