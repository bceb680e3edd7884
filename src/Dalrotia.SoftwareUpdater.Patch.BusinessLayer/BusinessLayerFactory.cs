/*
 * Hands out Ivanti wrapper implementations of the patch interfaces for manifest, metadata,
 * assessment and packaging, built from ProductInfo paths and the licensing password. The static
 * constructor runs once, before first use, and reads the business layer type from settings.
 * Manifest, metadata and packaging objects are new on every call. The assessment is cached in a
 * static field and reused until DisposeMetadataManagerandPatchScanner disposes and clears it. The
 * test variants always throw.
 */
using System;
using System.Collections.Generic;

using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;

using NLog;

namespace Dalrotia.SoftwareUpdater.Patch.BusinessLayer
{
    public static class BusinessLayerFactory
    {

        /// <summary>
        /// The setter is public, so the value parsed from settings can be overwritten at any time
        /// after the class is initialised.
        /// </summary>
        public static BusinessLayerType LayerType { get; set; }

        /// <summary>
        /// Holds the single assessment that GetAssessment returns and that
        /// DisposeMetadataManagerandPatchScanner releases.
        /// </summary>
        private static Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiAssessment ivantiAssessment;

        private static readonly Logger Logger;

        static BusinessLayerFactory()
        {
            Logger = LogManager.GetCurrentClassLogger();
            // Enum.Parse is case-sensitive here and throws if the setting is not a member name,
            // such as the default "IvantiManaged". Inside a static constructor that error reaches
            // callers as a TypeInitializationException on first use of the class.
            LayerType = (BusinessLayerType)Enum.Parse(typeof(BusinessLayerType), Settings.Default.BusinessLayerType);
            Logger.Info("Business LayerType = " + LayerType);
            
        }

        private static List<string> _ivantiDependenciesPaths;

        public static List<string> IvantiDependenciesPaths
        {
            get
            {
                // Built on first read only; later reads return the same list instance, so changes
                // a caller makes to it stay visible to every later caller.
                if (_ivantiDependenciesPaths == null)
                {
                    _ivantiDependenciesPaths = new List<string>
                    {
                        ProductInfo.ShavlikManifest7zPath,
                        ProductInfo.ShavlikManifestcl5Path,
                        ProductInfo.ShavlikManifestsaferebootPath,
                        ProductInfo.ShavlikManifestsafereboot64Path,
                        ProductInfo.ShavlikManifestsDeployPath,
                        ProductInfo.ShavlikCatalogPath
                    };
                }

                return _ivantiDependenciesPaths;
            }
        }

        public static string GetCatalogPath()
        {
            return ProductInfo.ShavlikCatalogPath;
        }

        public static string GetTraceFilePath()
        {
            return ProductInfo.ShavlikAssTraceFilePath;
        }

        public static IManifest GetManifest()
        {
            return new Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiManifest(ProductInfo.ShavlikManifestPath, null);
        }

        public static IManifest GetManifestForTests(string manifestFilename, string downloadDirectory, PatchTraceLevelEnum traceLevel, string traceFilePath, string logResultXmlFilename)
        {
            throw new NotImplementedException("IvantiManaged not implemented yet");
        }

        public static IMetadata GetMetadata()
        {
            return new Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiMetadata(ProductInfo.ShavlikLicensingPwd);
        }

        public static IMetadata GetMetadata(string catalogPath)
        {
            return new Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiMetadata(ProductInfo.ShavlikLicensingPwd, catalogPath);
        }

        public static IAssessment GetAssessment(string logFile, bool traceEnabled, string tracefilePath)
        {
            // Only the first call's arguments take effect: a call with logFile "a.log" followed by
            // one with "b.log" still returns the assessment that logs to "a.log", until the cache
            // is cleared.
            return ivantiAssessment ?? (ivantiAssessment = new Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiAssessment(ProductInfo.ShavlikLicensingPwd, ProductInfo.ShavlikCatalogPath, logFile, traceEnabled, tracefilePath));
        }

        public static IAssessment GetAssessmentForTests(string licensingPassword, string catalogPath,
            string logFile, bool traceEnabled, string tracefilePath)
        {
            // Throws on every call, so none of its parameters is ever read.
            throw new NotImplementedException("IvantiManaged not implemented yet");
        }

        public static IPackaging GetPackaging()
        {
            return new Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer.IvantiPackaging(ProductInfo.ShavlikCatalogPath);
        }

        public static IPackaging GetPackagingForTests(string catalogPath, string onlineTrackingServiceUri, string logResultXmlFilename, string eventHandlerDll, PatchTraceLevelEnum shavlikTraceLevel, string traceFilePath = null)
        {
            throw new NotImplementedException("IvantiManaged not implemented yet");
        }

        public static void DisposeMetadataManagerandPatchScanner()
        {
            // При первой загрузке каталога на компьютере мы вызываем GetAssessment, 
            // который начинает загрузку. В этот момент IvantiAssessment помечен как IsInUse 
            // и может исключать занятость файлов, например DownloadUpdatePatchRepository.
            // Чтобы исправить ситуацию, надо вызывать Dispose в обнаружении нового каталога,
            // что бы унисчтожить оригинальный IvantiAssessment и в следующем вызове GetAssessment
            // создать новый IvantiNet вызов.
            ivantiAssessment?.Dispose();
            // Clearing the field makes the next GetAssessment build a fresh assessment instead of
            // handing back the disposed one.
            ivantiAssessment = null;
        }
    }
}
