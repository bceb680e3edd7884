/*
 * Root of a product identifier response, in which productIdentifierlist wraps repeated
 * identifierdetails elements; the element names keep the casing shown.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [XmlRoot(ElementName = "productIdentifierresults")]
    public class ProductIdentifierDetails
    {
        [XmlElement(ElementName = "productIdentifierlist")]
        public ProductIdentifierlist ProductIdentifierlist { get; set; }
        [XmlElement("error")]
        public string Error { get; set; }
    }

    [XmlRoot(ElementName = "productIdentifierlist")]
    public class ProductIdentifierlist
    {
        /// <summary>
        /// A List marked XmlElement is written as sibling identifierdetails elements directly
        /// inside the list element, with no further wrapper.
        /// </summary>
        [XmlElement(ElementName = "identifierdetails")]
        public List<IdentifierDetails> Identifierdetails { get; set; }
    }
}
