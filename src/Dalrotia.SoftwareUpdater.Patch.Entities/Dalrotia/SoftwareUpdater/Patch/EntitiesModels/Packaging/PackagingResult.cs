/*
 * Holds one packaging outcome as XML elements: a status text, the name of the produced package
 * file and an error text.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.EntitiesModels.Packaging
{
    [Serializable]
    public class PackagingResult
    {
        [XmlElement("status")]
        public string Status { get; set; }

        [XmlElement("packagefile")]
        public string PackageFile { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }
    }
}
