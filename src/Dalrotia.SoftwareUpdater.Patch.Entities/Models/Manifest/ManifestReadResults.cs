/*
 * Root of a manifest read response: the components written as component items under components,
 * plus an error text.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest
{
    [Serializable]
    [XmlRoot("manifestreadresults")]
    public class ManifestReadResults
    {
        [XmlArray("components"), XmlArrayItem("component", typeof(ManifestComponent))]
        public ManifestComponent[] Components { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }
    }
}
