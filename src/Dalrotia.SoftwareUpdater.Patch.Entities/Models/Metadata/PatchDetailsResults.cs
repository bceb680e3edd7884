/*
 * Root of a multi-patch detail response: PatchDetails entries under patchdetailslist, plus an
 * error text.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    [XmlRoot("patchdetailsresults")]
    public class PatchDetailsResults
    {
        [XmlElement("error")]
        public String Error { get; set; }

        [XmlArray("patchdetailslist"), XmlArrayItem("patchdetails", typeof(PatchDetails))]
        public PatchDetails[] PatchDetails { get; set; }
    }
}
