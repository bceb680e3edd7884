/*
 * Two packaging response shapes share the packagingresults root element: one holds a single
 * downloadinformation element and the other a downloadinformations list. Both also carry a patch
 * id, signature validity, the nested PackagingResult and an error.
 */
using Dalrotia.SoftwareUpdater.Patch.EntitiesModels.Packaging;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging
{
    [Serializable]
    [XmlRoot("packagingresults")]
    public class PackagingResults
    {
        [XmlElement("patchid")]
        public Guid PatchId { get; set; }
        
        [XmlElement("issignaturevalid")]
        public bool IsSignatureValid { get; set; }

        [XmlElement("downloadinformation")]
        public DownloadInformation DownloadInformation { get; set; }

        [XmlElement("packagingresult")]
        public PackagingResult PackagingResult { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }
    }

    /// <summary>
    /// The root name is the same as for PackagingResults, so the XML alone doesn't say which shape
    /// it is; the caller picks the type to deserialize into.
    /// </summary>
    [Serializable]
    [XmlRoot("packagingresults")]
    public class PackagingResultsEx
    {
        [XmlElement("patchid")]
        public Guid PatchId { get; set; }

        [XmlElement("issignaturevalid")]
        public bool IsSignatureValid { get; set; }

        [XmlArray("downloadinformations"), XmlArrayItem("downloadinformation", typeof(DownloadInformation))]
        public DownloadInformation[] DownloadInformation { get; set; }

        [XmlElement("packagingresult")]
        public PackagingResult PackagingResult { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }
    }
}
