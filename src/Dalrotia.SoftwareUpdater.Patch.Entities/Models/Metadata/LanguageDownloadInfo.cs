/*
 * One language-specific download of a patch: the language id, URL, file name and download size,
 * listed as laguagedownload items under PatchDetails.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    public class LanguageDownloadInfo
    {
        [XmlElement("languageid")]
        public long LanguageId { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }

        [XmlElement("shavlikfilename")]
        public string ShavlikFilename { get; set; }

        [XmlElement("downloadsize")]
        public long DownloadSize { get; set; }
    }
}
