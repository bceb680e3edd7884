using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment
{
    /// <summary>
    /// OPSWAT.Engines.Assessment.ProductScanResult
    /// </summary>
    [Serializable]
    public class ProductScanResult
    {
        /// <summary>
        /// The system generated logical Id of this product.
        /// </summary>
        [XmlElement("id")]
        public int Id { get; set; }

        /// <summary>
        /// The name of the product.  Used for browsing.
        /// </summary>
        [XmlElement("productname")]
        public string ProductName { get; set; }

        /// <summary>
        /// An identifier to make the product name unique so it can be automated.
        ///Some product names would clash so instance names are used to make unique.
        ///For example, 'Microsoft IIS 6.0 (web server)' and 'Microsoft IIS 5.0 (ftp server)'.
        /// </summary>
        [XmlElement("instancename")]
        public string InstanceName { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Metadata.Region
        /// </summary>
        [XmlElement("productregion")]
        public int ProductRegion { get; set; }

        /// <summary>
        /// Raw category number with no enum or lookup bound in these models.
        /// </summary>
        [XmlElement("categoryid")]
        public int CategoryId { get; set; }

        /// <summary>
        /// The service pack name of the product (for example Service Pack 2).
        /// </summary>
        [XmlElement("servicepackname")]
        public string ServicePackName { get; set; }

        /// <summary>
        /// The latest product service pack. If the product already has the latest service pack,
        /// both LatestServicePackName and ServicePackName will be the same.
        /// </summary>
        [XmlElement("latestservicepackname")]
        public string LatestServicePackName { get; set; }

        /// <summary>
        /// The service pack ordinal of the latest product service pack.
        /// </summary>
        [XmlElement("latestspordinal")]
        public int LatestSpOrdinal { get; set; }

        /// <summary>
        /// The service pack ordinal of the product service pack.
        /// </summary>
        [XmlElement("currentspordinal")]
        public int CurrentSpOrdinal { get; set; }

        /// <summary>
        /// Set of OPSWAT.Engines.Scanning.MissingPatch
        /// </summary>
        [XmlArray("missingpatches"), XmlArrayItem("missingpatch", typeof(MissingPatch))]
        public MissingPatch[] MissingPatches { get; set; }

        /// <summary>
        /// Per-product error, separate from ScanResults.Error, so one product can fail while others
        /// succeed. MissingPatches is null when the missingpatches element is absent, so check it
        /// before iterating. Products are identified by int Id here, while each MissingPatch uses a
        /// Guid PatchId.
        /// </summary>
        [XmlElement("error")]
        public String Error { get; set; }
    }
}
