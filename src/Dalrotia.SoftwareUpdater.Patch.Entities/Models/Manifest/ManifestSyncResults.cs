/*
 * Root of a check or sync response for a single component, carrying that component, any error text
 * and the local file's sync details.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest
{
    [Serializable]
    [XmlRoot("manifestsyncresults")]
    public class ManifestSyncResults
    {
        [XmlElement("component")]
        public ManifestComponent Component { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }

        [XmlElement("localfileinfo")]
        public LocalFileInfo LocalFileInfo { get; set; }
    }
}
