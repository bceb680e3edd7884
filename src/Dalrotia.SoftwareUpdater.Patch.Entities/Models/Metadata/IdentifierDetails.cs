/*
 * Product, version, family and vendor identifiers, all kept as text, plus an error text, read from
 * an identifierdetails element.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [XmlRoot(ElementName = "identifierdetails")]
    public class IdentifierDetails
    {
        [XmlElement(ElementName = "productid")]
        public string ProductId { get; set; }

        [XmlElement(ElementName = "versionid")]
        public string VersionId { get; set; }

        [XmlElement(ElementName = "familyid")]
        public string FamilyId { get; set; }

        [XmlElement(ElementName = "vendorid")]
        public string VendorId { get; set; }
        [XmlElement(ElementName = "error")]
        public String Error { get; set; }
    }
}
