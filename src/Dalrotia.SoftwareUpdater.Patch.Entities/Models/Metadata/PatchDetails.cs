using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    /// <summary>
    /// ST.Engines.Metadata.PatchDetail
    /// </summary>
    [Serializable]
    public class PatchDetails
    {
        /// <summary>
        /// DalrotiaPatchDetail93 derives from this class, so any member added here also appears
        /// there.
        /// </summary>
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        /// <summary>
        /// Defaults to false when the element is missing, so an absent flag reads as not
        /// downloadable.
        /// </summary>
        [XmlElement("isdownloadable")]
        public bool IsDownloadable { get; set; }

        /// <summary>
        /// The item element name must match the incoming XML exactly. Changing its spelling stops
        /// these entries from being read.
        /// </summary>
        [XmlArray("languagedownloads"), XmlArrayItem("laguagedownload", typeof(LanguageDownloadInfo))]
        public LanguageDownloadInfo[] LanguageDownloads { get; set; }

        /// <summary>
        /// Per-patch error, separate from the error on PatchDetailsResults and MetadataResults.
        /// </summary>
        [XmlElement("error")]
        public String Error { get; set; }

        [XmlElement("kbnumber")]
        public string KBNumber { get; set; }

        /// <summary>
        /// patch type - PatchType
        /// </summary>
        [XmlElement("patchype")]
        public int PatchType { get; set; }

        /// <summary>
        /// Set also of CVE identifiers
        /// </summary>
        [XmlArray("cveids"), XmlArrayItem("cveids", typeof(string))]
        public string[] CveIds { get; set; }

        /// <summary>
        /// date the patch was publicly released
        /// </summary>
        [XmlElement("datereleased")]
        public DateTime DateReleased { get; set; }

        /// <summary>
        /// is this patch signed with a valid vendor certificate
        /// 2.0 status AtomicComManager::isFilesVendorSigned
        /// </summary>		
        [XmlElement("issignedbyvendor")]
        public bool IsSignedByVendor { get; set; }
    }
}
