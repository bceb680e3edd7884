/*
 * Reports whether a local file is in sync, with download info for the full latest version and a
 * list of delta downloads.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest
{
    [Serializable]
    public class LocalFileInfo
    {
        [XmlElement("islocalfileinsync")]
        public bool IsLocalFileInSync { get; set; }

        [XmlElement("latestversiondownloadinfo")]
        public DownloadInfo LatestVersionDownloadInfo { get; set; }

        [XmlArray("versiondifferencesdownloadinfo"), XmlArrayItem("delta", typeof(DownloadInfo))]
        public DownloadInfo[] VersionDifferencesDownloadInfo { get; set; }
    }
}
