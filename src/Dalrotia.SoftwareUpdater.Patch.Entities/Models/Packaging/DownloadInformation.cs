/*
 * Describes how to fetch a patch: vendor address, file name, size, whether the vendor signed it,
 * and a download method code.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging
{
    [Serializable]
    public class DownloadInformation
    {
        [XmlElement("vendoruri")]
        public string VendorUri { get; set; }

        [XmlElement("languageshavlikfilename")]
        public string LanguageShavlikFilename { get; set; }

        [XmlElement("filesize")]
        public long FileSize { get; set; }

        [XmlElement("issignedbyvendor")]
        public bool IsSignedByVendor { get; set; }

        /// <summary>
        /// An int code, the same type that IAssessment.GetDownloadMethod returns.
        /// </summary>
        [XmlElement("downloadmethod")]
        public int DownloadMethod { get; set; }
    }
}
