/*
 * XML serialization classes for a product catalog nested as products, vendor, family, version,
 * then product, where each product may carry architectures and levels. Every attribute is read as
 * a string, so dates, ordinals and values such as isOs stay unparsed for callers. The XmlRoot
 * names apply only when a class is the document root. Nested elements take their names from the
 * XmlElement attributes on the parent's properties.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.ShavlikProductData
{
    [XmlRoot(ElementName = "architectures")]
    public class Architectures
    {
        /// <summary>
        /// XmlElement on a list maps each repeated architecture child element straight into the
        /// list, with no extra wrapper element around the items.
        /// </summary>
        [XmlElement(ElementName = "architecture")]
        public List<string> Architecture { get; set; }
    }

    [XmlRoot(ElementName = "level")]
    public class Level
    {
        [XmlAttribute(AttributeName = "createdOn")]
        public string CreatedOn { get; set; }
        [XmlAttribute(AttributeName = "endOfLife")]
        public string EndOfLife { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "ordinal")]
        public string Ordinal { get; set; }
        [XmlAttribute(AttributeName = "spId")]
        public string SpId { get; set; }
        [XmlAttribute(AttributeName = "updatedOn")]
        public string UpdatedOn { get; set; }
    }

    [XmlRoot(ElementName = "levels")]
    public class Levels
    {
        /// <summary>
        /// Each level child under levels becomes one entry. When a product has no levels element,
        /// its Levels property stays null after deserialization.
        /// </summary>
        [XmlElement(ElementName = "level")]
        public List<Level> Level { get; set; }
    }

    [XmlRoot(ElementName = "product")]
    public class Product
    {
        [XmlElement(ElementName = "architectures")]
        public Architectures Architectures { get; set; }
        [XmlAttribute(AttributeName = "createdOn")]
        public string CreatedOn { get; set; }
        [XmlAttribute(AttributeName = "endOfLife")]
        public string EndOfLife { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "isOs")]
        public string IsOs { get; set; }
        [XmlElement(ElementName = "levels")]
        public Levels Levels { get; set; }
        [XmlAttribute(AttributeName = "lifecycleUrl")]
        public string LifecycleUrl { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "productBit")]
        public string ProductBit { get; set; }
        [XmlAttribute(AttributeName = "searchCriteria")]
        public string SearchCriteria { get; set; }
        [XmlAttribute(AttributeName = "updatedOn")]
        public string UpdatedOn { get; set; }
    }

    [XmlRoot(ElementName = "version")]
    public class Version
    {
        [XmlAttribute(AttributeName = "alias")]
        public string Alias { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "major")]
        public string Major { get; set; }
        [XmlAttribute(AttributeName = "minor")]
        public string Minor { get; set; }
        /// <summary>
        /// A version can list several products, each deserialized from its own product element.
        /// </summary>
        [XmlElement(ElementName = "product")]
        public List<Product> Product { get; set; }
    }

    [XmlRoot(ElementName = "family")]
    public class Family
    {
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlElement(ElementName = "version")]
        public List<Version> Version { get; set; }
    }

    [XmlRoot(ElementName = "vendor")]
    public class Vendor
    {
        [XmlElement(ElementName = "family")]
        public List<Family> Family { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Deserialize with this type to read a whole document whose root element is products.
    /// </summary>
    [XmlRoot(ElementName = "products")]
    public class Products
    {
        [XmlElement(ElementName = "vendor")]
        public List<Vendor> Vendor { get; set; }
    }
}
