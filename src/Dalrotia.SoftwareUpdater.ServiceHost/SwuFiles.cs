/*
 * Holds two fixed lists of the updater's file names and turns each into absolute paths under the
 * current AppDomain base directory once, before either list is first used.
 * GetAbsolutePathOfAllAssemblies returns the full list, which service startup passes to the
 * assembly load verifier. GetAbsolutePathOfToastNotificationBridgeAssemblies returns the smaller
 * set named for the toast notification bridge.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Dalrotia.SoftwareUpdater.ServiceHost
{
    public static class SwuFiles
    {
        /// <summary>
        /// Returns the same read-only collection on every call, so callers cannot add or remove
        /// paths through it.
        /// </summary>
        public static ReadOnlyCollection<string> GetAbsolutePathOfAllAssemblies() => AllAssembliesAbsoluteFilePaths;
        public static ReadOnlyCollection<string> GetAbsolutePathOfToastNotificationBridgeAssemblies() => ToastNotificationsBridgeAssembliesAbsoluteFilePaths;

        /// <summary>
        /// Mixes .dll and .exe names. Every entry is a bare file name, so all these files are
        /// expected directly in the base directory, not in subfolders.
        /// </summary>
        private static readonly ReadOnlyCollection<string> AllAssembliesAbsoluteFilePaths = ToAbsolutePaths(
            "Dalrotia.Acp.dll",
            "Dalrotia.Common.Core.dll",
            "Dalrotia.FileDownloader.dll",
            "Dalrotia.Mixpanel.dll",
            "Dalrotia.OE.WinCore.Interface.dll",
            "Dalrotia.SoftwareUpdater.BusinessLayer.dll",
            "Dalrotia.SoftwareUpdater.BusinessLayerExecuter.dll",
            "Dalrotia.SoftwareUpdater.CommunicationManager.dll",
            "Dalrotia.SoftwareUpdater.ConfigurationManager.dll",
            "Dalrotia.SoftwareUpdater.Core.dll",
            "Dalrotia.SoftwareUpdater.DiaryStats.dll",
            "Dalrotia.SoftwareUpdater.Inspector.dll",
            "Dalrotia.SoftwareUpdater.InstallManager.dll",
            "Dalrotia.SoftwareUpdater.IvantiAdapter.dll",
            "Dalrotia.SoftwareUpdater.IvantiNetWrapper.dll",
            "Dalrotia.SoftwareUpdater.Licensing.dll",
            "Dalrotia.SoftwareUpdater.Notifications.dll",
            "Dalrotia.SoftwareUpdater.Patch.BusinessLayer.dll",
            "Dalrotia.SoftwareUpdater.Patch.Entities.dll",
            "Dalrotia.SoftwareUpdater.ServiceLibrary.dll",
            "Dalrotia.SoftwareUpdater.ServiceMessageInspector.dll",
            "Dalrotia.SoftwareUpdater.ShavlikNetWrapper.dll",
            "Dalrotia.SoftwareUpdater.WebUI.dll",
            "DalrotiaShavlikSdkWrapper.dll",
            "CefSharp.BrowserSubprocess.Core.dll",
            "CefSharp.Core.dll",
            "CefSharp.dll",
            "CefSharp.WinForms.dll",
            "chrome_elf.dll",
            "Interop.WUApiLib.dll",
            "IvantiDeployEventsListener.dll",
            "libcef.dll",
            "libEGL.dll",
            "libGLESv2.dll",
            "NLog.dll",
            "ServiceStack.Text.dll",
            "ST.Core.dll",
            "ST.Deployment.dll",
            "ST.Deployment.Packaging.dll",
            "ST.Engines.Catalog.dll",
            "ST.Engines.dll",
            "ST.Engines.Interop.dll",
            "ST.Engines.Interop.Patch.dll",
            "ST.Engines.ManifestSynchronizer.dll",
            "ST.Engines.Metadata.dll",
            "STCore.dll",
            "STDeployment.dll",
            "STEnginesCatalog.dll",
            "STManifestSynchronizer.dll",
            "STMetadataExporter.dll",
            "STPackager.dll",
            "STPatchScanner.dll",
            "STServiceProcess.dll",
            "Dalrotia.SoftwareUpdater.ServiceHost.exe",
            "Dalrotia.SoftwareUpdater.UpdateHelper.exe",
            "DalrotiaSoftwareUpdater.exe",
            "DalrotiaSoftwareUpdaterToastNotificationsBridge.exe",
            "CefSharp.BrowserSubprocess.exe");

        /// <summary>
        /// Every name here also appears in the full list, so these files are also among the paths
        /// passed to the startup verifier.
        /// </summary>
        private static readonly ReadOnlyCollection<string> ToastNotificationsBridgeAssembliesAbsoluteFilePaths = ToAbsolutePaths(
            "Dalrotia.Mixpanel.dll",
            "Dalrotia.SoftwareUpdater.Core.dll",
            "Dalrotia.SoftwareUpdater.Licensing.dll",
            "Dalrotia.SoftwareUpdater.Notifications.dll",
            "NLog.dll",
            "DalrotiaSoftwareUpdaterToastNotificationsBridge.exe");

        /// <summary>
        /// Path.Combine adds a separator only if the base lacks one, so a base of C:\App\ and
        /// NLog.dll give C:\App\NLog.dll. ToList copies the results, so the collection holds fixed
        /// strings and does not re-run the query.
        /// </summary>
        private static ReadOnlyCollection<string> ToAbsolutePaths(params string[] fileNames) =>
            new ReadOnlyCollection<string>(fileNames.Select(fileName => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName)).ToList());
    }
}
