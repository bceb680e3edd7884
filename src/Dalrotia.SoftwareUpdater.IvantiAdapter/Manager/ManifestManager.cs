/*
 * Each public method loads the manifest from disk again, hashes local files with SHA-256 and maps
 * the matching component element into ManifestComponent and LocalFileInfo results. The work runs
 * inside Run, which turns any exception into the Error text of a result that may be partly filled.
 * Argument checks run before Run, so they throw instead. A caller first uses GetComponentSyncInfo
 * to learn whether a delta applies, downloads that delta into the download directory, and then
 * calls SynchronizeComponent.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest;
using NLog;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Manager
{
    /// <summary>
    /// Keeps the patch engine's data files (catalog, dependency files) in step with the manifest.
    /// Manifest (ProductInfo.ShavlikManifestPath, plain XML):
    ///   &lt;manifest&gt;
    ///     &lt;component id="WINDOWSPATCHDATA" name="WindowsPatchData.zip" sha256="hex of the latest file"
    ///                size="1234" uri="file:///srv/WindowsPatchData.zip"&gt;
    ///       &lt;delta fromSha256="hex of an older file" uri="file:///srv/wpd-1-2.delta" size="99"/&gt;
    ///     &lt;/component&gt;
    ///   &lt;/manifest&gt;
    /// A local file (download directory\name) is in sync when its SHA-256 is the component's.
    /// Out of sync, the sync info offers the delta whose fromSha256 is the local file's, else none
    /// (an empty array: a full download of uri). A delta (downloaded into the download directory
    /// under its uri's last segment) is UTF-8 text, one instruction a line, applied in order:
    ///   copy &lt;offset&gt; &lt;length&gt;   bytes of the old local file
    ///   data &lt;base64&gt;             new bytes
    /// SynchronizeComponent writes the result, checked against sha256, to "&lt;local file&gt;-tmp".
    /// Null arguments throw ArgumentNullException; other faults come back in Error.
    /// </summary>
    public class ManifestManager : IManifestManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used by ReadManifestFiles and GetComponentSyncInfo. CheckComponentSignature and
        /// SynchronizeComponent take the manifest path and directory as arguments instead.
        /// </summary>
        private readonly string manifestFileName;
        private readonly string downloadDirectory;

        public ManifestManager(string manifestFileName, string downloadDirectory, string traceFilePath)
        {
            this.manifestFileName = manifestFileName;
            this.downloadDirectory = downloadDirectory;
        }

        public ManifestReadResults ReadManifestFiles()
        {
            // The fields are checked on each call, not in the constructor.
            CheckArguments(manifestFileName, downloadDirectory);
            var result = new ManifestReadResults();
            try
            {
                // Each component's file is hashed from the download directory, and a missing file
                // gives a Status of false. One failing component, for example one without a name
                // attribute, leaves Components unset and sets Error.
                result.Components = XDocument.Load(manifestFileName).Root.Elements("component")
                    .Select(c => ToComponent(c, FileHash(Path.Combine(downloadDirectory, (string)c.Attribute("name"))))).ToArray();
            }
            catch (Exception e)
            {
                result.Error = $"Failed to read the manifest {manifestFileName}: {e.Message}";
            }

            return result;
        }

        public ManifestSyncResults CheckComponentSignature(string componentId, string pathToLocalFile, string manifestFilename, string downLoadDirectory, int traceLevel, string traceFilePath)
        {
            CheckArguments(componentId, pathToLocalFile, manifestFilename, downLoadDirectory);
            // Only the component status is filled here, never LocalFileInfo.
            return Run(componentId, result => result.Component = ToComponent(FindComponent(manifestFilename, componentId), FileHash(pathToLocalFile)));
        }

        public ManifestSyncResults GetComponentSyncInfo(string componentId, string pathToLocalFile)
        {
            CheckArguments(componentId, pathToLocalFile, manifestFileName);
            return Run(componentId, result =>
            {
                var component = FindComponent(manifestFileName, componentId);
                // The local hash is computed once and used both for the status and for choosing a
                // delta.
                var localHash = FileHash(pathToLocalFile);
                result.Component = ToComponent(component, localHash);
                result.LocalFileInfo = new LocalFileInfo
                {
                    IsLocalFileInSync = result.Component.Status,
                    LatestVersionDownloadInfo = ToDownloadInfo(component),
                    VersionDifferencesDownloadInfo = result.Component.Status ? new DownloadInfo[0] :
                        component.Elements("delta").Where(d => SameHash((string)d.Attribute("fromSha256"), localHash)).Take(1).Select(ToDownloadInfo).ToArray()
                };
            });
        }

        public ManifestSyncResults SynchronizeComponent(string compId, string pathToLocalFile, string manifestFilename, string downLoadDirectory, int traceLevel, string traceFilePath)
        {
            CheckArguments(compId, pathToLocalFile, manifestFilename, downLoadDirectory);
            return Run(compId, result =>
            {
                var component = FindComponent(manifestFilename, compId);
                // A missing local file throws here and comes back as Error.
                var old = File.ReadAllBytes(pathToLocalFile);
                var delta = component.Elements("delta").FirstOrDefault(d => SameHash((string)d.Attribute("fromSha256"), Hash(old)))
                            ?? throw new InvalidDataException($"No delta of the manifest applies to {pathToLocalFile}.");
                var output = new MemoryStream();
                foreach (var line in File.ReadAllLines(Path.Combine(downLoadDirectory, new Uri((string)delta.Attribute("uri")).Segments.Last())).Where(l => l.Length > 0))
                {
                    var parts = line.Split(' ');
                    if (parts[0] == "copy")
                    {
                        // For example, "copy 0 4096" appends the first 4096 bytes of the old file.
                        // An offset or length outside the old file throws and ends up in Error.
                        output.Write(old, int.Parse(parts[1]), int.Parse(parts[2]));
                    }
                    else
                    {
                        var bytes = parts[0] == "data" ? Convert.FromBase64String(parts[1]) : throw new InvalidDataException($"Bad delta line: {line}");
                        output.Write(bytes, 0, bytes.Length);
                    }
                }

                var synchronized = output.ToArray();
                // The hash is checked before anything is written, so a result that does not match
                // never reaches disk.
                if (!SameHash(Hash(synchronized), (string)component.Attribute("sha256")))
                {
                    throw new InvalidDataException($"The synchronized {pathToLocalFile} does not match the manifest.");
                }

                // The local file itself is left unchanged. Only the -tmp file receives the new
                // bytes.
                File.WriteAllBytes(pathToLocalFile + "-tmp", synchronized);
                result.Component = ToComponent(component, Hash(synchronized));
            });
        }

        private static ManifestSyncResults Run(string componentId, Action<ManifestSyncResults> work)
        {
            var result = new ManifestSyncResults();
            try
            {
                // Fields set before an exception stay set. In GetComponentSyncInfo, for example,
                // Component can be filled while LocalFileInfo is not.
                work(result);
            }
            catch (Exception e)
            {
                result.Error = $"Component {componentId}: {e.Message}";
                Logger.Error(result.Error);
            }

            return result;
        }

        private static void CheckArguments(params string[] arguments)
        {
            if (arguments.Any(a => a == null))
            {
                // This throws outside Run, so a null argument reaches the caller as an exception
                // rather than as Error.
                throw new ArgumentNullException(nameof(arguments), "A manifest argument is null.");
            }
        }

        /// <summary>
        /// The first component with the id is used. A missing id throws, which Run reports.
        /// </summary>
        private static XElement FindComponent(string manifestFilename, string componentId) =>
            XDocument.Load(manifestFilename).Root.Elements("component").FirstOrDefault(c => (string)c.Attribute("id") == componentId)
            ?? throw new InvalidDataException($"The manifest {manifestFilename} has no component {componentId}.");

        private static ManifestComponent ToComponent(XElement component, string localHash) => new ManifestComponent
        {
            ComponentId = (string)component.Attribute("id"),
            ComponentName = (string)component.Attribute("name"),
            Status = SameHash(localHash, (string)component.Attribute("sha256"))
        };

        /// <summary>
        /// A missing size gives 0, while a size that is not a number throws.
        /// </summary>
        private static DownloadInfo ToDownloadInfo(XElement element) => new DownloadInfo { Uri = (string)element.Attribute("uri"), DownloadSize = (long?)element.Attribute("size") ?? 0 };

        /// <summary>
        /// A missing file gives null, which SameHash never treats as equal.
        /// </summary>
        private static string FileHash(string path) => File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;

        private static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                // Produces 64 uppercase hex characters without dashes. SameHash ignores case, so
                // lowercase manifest values still match.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        private static bool SameHash(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
