// Stand-in for the patch SDK's packager (ST.Deployment.Packaging): download information, file check and package zip over the catalog; see ST.Engines.Metadata/MetadataExporter.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using ST.Engines.Metadata;

namespace ST.Deployment.Packaging
{
    /// <summary>A patch in one language (Region is the language id).</summary>
    public class PatchSpecifier
    {
        public PatchSpecifier(Guid patchId, bool isServicePack, int languageId)
        {
            PatchId = patchId;
            Region = languageId;
        }

        public Guid PatchId { get; }

        public int Region { get; }
    }

    public class PackagerException : Exception
    {
        public PackagerException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public class DeploymentPackagerInitParameters
    {
        internal string CatalogPath { get; private set; }

        /// <summary>The stand-in writes no trace: the trace settings are taken and not used.</summary>
        public class Builder
        {
            private readonly DeploymentPackagerInitParameters parameters;

            public Builder(Guid id, string catalogPath, IEnumerable<PatchSpecifier> patches)
            {
                parameters = new DeploymentPackagerInitParameters { CatalogPath = catalogPath };
            }

            public Builder SetTraceLevel(SourceLevels level) => this;

            public Builder SetTracePath(string path) => this;

            public Builder SetTraceMaxFileCount(int count) => this;

            public Builder SetTraceMaxSizeInBytes(long size) => this;

            public DeploymentPackagerInitParameters Build() => parameters;
        }
    }

    public class PatchDownloadInfo
    {
        public Uri DownloadUri { get; set; }

        public long FileSize { get; set; }

        public bool IsSignedByVendor { get; set; }

        public string LocalFileName { get; set; }
    }

    /// <summary>A patch of a package; installerFileName null means the catalog's file name.</summary>
    public class PackagerPatch
    {
        public PackagerPatch(string installerFileName, PatchSpecifier patch, int registrationId)
        {
            InstallerFileName = installerFileName;
            Patch = patch;
            RegistrationId = registrationId;
        }

        internal string InstallerFileName { get; }

        internal PatchSpecifier Patch { get; }

        internal int RegistrationId { get; }
    }

    public class PackageManifest
    {
        public PackageManifest(string machineName, int machineId, IEnumerable<PackagerPatch> patches)
        {
            MachineName = machineName;
            MachineId = machineId;
            Patches = patches.ToList();
        }

        internal string MachineName { get; }

        internal int MachineId { get; }

        internal List<PackagerPatch> Patches { get; }
    }

    public enum PowerState
    {
        Restart
    }

    public enum SafeRebootRequestor
    {
        Deployment
    }

    /// <summary>When an action runs (a time, or a delay); the stand-in installs nothing, so it is not used.</summary>
    public class ScheduleActionOptions
    {
        public ScheduleActionOptions(DateTime at)
        {
        }

        public ScheduleActionOptions(TimeSpan after)
        {
        }
    }

    public class ForceActionOptions
    {
        public ForceActionOptions(ScheduleActionOptions schedule, TimeSpan warning, TimeSpan snooze, bool allowSnooze, bool allowCancel, TimeSpan countdown)
        {
        }
    }

    public class SafeRebootOptions
    {
        public SafeRebootOptions(PowerState powerState, ScheduleActionOptions schedule, ForceActionOptions force, SafeRebootRequestor requestor, string requestorName, string dialogTitleText)
        {
            PowerState = powerState;
            DialogTitleText = dialogTitleText;
        }

        public PowerState PowerState { get; }

        public string DialogTitleText { get; }
    }

    public class OnlineStatusParameters
    {
        public string StatusHandlerLibrary { get; set; }

        public Uri TrackingService { get; set; }
    }

    public class InstallationParameters
    {
        public bool QuietMode { get; set; }

        public SafeRebootOptions PostDeploymentRebootOptions { get; set; }

        public bool PostDeployRebootOnlyIfRequired { get; set; }

        public OnlineStatusParameters OnlineStatus { get; set; }
    }

    /// <summary>Reads the catalog into memory when made; faults come as PackagerException.</summary>
    public sealed class DeploymentPackager : IDisposable
    {
        private readonly Catalog catalog;

        public DeploymentPackager(DeploymentPackagerInitParameters parameters)
        {
            try
            {
                catalog = Catalog.Load(parameters.CatalogPath);
            }
            catch (MetadataException e)
            {
                throw new PackagerException(e.Message, e);
            }
        }

        private LanguageDownload Download(PatchSpecifier patch)
        {
            catalog.Patches.TryGetValue(patch.PatchId, out var detail);
            return detail?.LanguageDownloads.FirstOrDefault(d => d.LanguageId == patch.Region)
                   ?? throw new PackagerException($"The catalog has no download of patch {patch.PatchId} for language {patch.Region}.");
        }

        public PatchDownloadInfo RetrieveDownloadInformation(PatchSpecifier patch)
        {
            var download = Download(patch);
            return new PatchDownloadInfo
            {
                DownloadUri = download.Url,
                FileSize = download.Size,
                IsSignedByVendor = catalog.Patches[patch.PatchId].IsSignedByVendor,
                LocalFileName = download.ShavlikFileName
            };
        }

        /// <summary>True when the file exists and its SHA-256 is the catalog's for this download.</summary>
        public bool IsPatchFileSignatureValid(PatchSpecifier patch, string installerFilePath)
        {
            var download = Download(patch);
            if (string.IsNullOrEmpty(download.Sha256) || !File.Exists(installerFilePath))
            {
                return false;
            }

            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(installerFilePath))
            {
                return string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), download.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Writes packageZipFile: package.xml plus the installers found in sourceDirectory (null: stagingDirectory).</summary>
        public void Build(PackageManifest manifest, InstallationParameters parameters, string sourceDirectory, string stagingDirectory, string packageZipFile)
        {
            var installers = manifest.Patches.Select(p => new { p, download = Download(p.Patch) }).ToList();
            var package = new XElement("package",
                new XAttribute("machine", manifest.MachineName),
                new XAttribute("machineId", manifest.MachineId),
                new XElement("install",
                    new XAttribute("quiet", parameters.QuietMode),
                    new XAttribute("reboot", parameters.PostDeploymentRebootOptions?.PowerState.ToString() ?? "None"),
                    new XAttribute("rebootOnlyIfRequired", parameters.PostDeployRebootOnlyIfRequired),
                    new XAttribute("statusHandler", parameters.OnlineStatus?.StatusHandlerLibrary ?? ""),
                    new XAttribute("trackingService", parameters.OnlineStatus?.TrackingService?.ToString() ?? "")),
                installers.Select(i => new XElement("patch",
                    new XAttribute("uid", i.p.Patch.PatchId),
                    new XAttribute("lang", i.p.Patch.Region),
                    new XAttribute("registration", i.p.RegistrationId),
                    new XAttribute("file", i.p.InstallerFileName ?? i.download.ShavlikFileName),
                    new XAttribute("url", i.download.Url),
                    new XAttribute("sha256", i.download.Sha256 ?? ""))));

            File.Delete(packageZipFile);
            using (var zip = ZipFile.Open(packageZipFile, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("package.xml").Open()))
                {
                    package.Save(writer);
                }

                foreach (var i in installers)
                {
                    var installer = Path.Combine(sourceDirectory ?? stagingDirectory, i.p.InstallerFileName ?? i.download.ShavlikFileName);
                    if (File.Exists(installer))
                    {
                        zip.CreateEntryFromFile(installer, Path.GetFileName(installer));
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
