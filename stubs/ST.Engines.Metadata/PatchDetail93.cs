// Stand-in for the patch SDK's catalog reader (ST.Engines.Metadata): see MetadataExporter.cs.
using System;
using System.Collections.Generic;

namespace ST.Engines.Metadata
{
    /// <summary>A patch of the catalog with its downloads per language.</summary>
    public class PatchDetail93
    {
        public Guid Uid { get; set; }

        public string Name { get; set; }

        public bool IsDownloadable { get; set; }

        public string KBNumber { get; set; }

        public int PatchType { get; set; }

        public IReadOnlyList<string> CveIds { get; set; } = new List<string>();

        public bool IsSignedByVendor { get; set; }

        public DateTime DateReleased { get; set; }

        public DateTime DateUpdated { get; set; }

        public string InformationalComment { get; set; }

        public bool IsDeployable { get; set; }

        public IReadOnlyList<Guid> ReplacementPatches { get; set; } = new List<Guid>();

        public int Severity { get; set; }

        public bool Uninstallable { get; set; }

        public IReadOnlyList<LanguageDownload> LanguageDownloads { get; set; } = new List<LanguageDownload>();

        // Catalog data the scanner uses: the product the patch belongs to and the version that fixes it.
        internal uint ProductId { get; set; }

        internal Version FixedVersion { get; set; }
    }

    /// <summary>The installer of a patch for one language.</summary>
    public class LanguageDownload
    {
        public int LanguageId { get; set; }

        public string ShavlikFileName { get; set; }

        public Uri Url { get; set; }

        public long Size { get; set; }

        public int? DownloadMethod { get; set; }

        /// <summary>SHA-256 of the installer in hex; the packager checks a downloaded file against it.</summary>
        public string Sha256 { get; set; }
    }
}
