/*
 * Root metadata response that combines changed bulletins, patches and products with single patch
 * details, catalog release details and an error.
 */
using ST.Engines.Metadata;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    [XmlRoot("metadata")]
    public class MetadataResults
    {
        /// <summary>
        /// The ST.Engines arrays are ignored by the serializer; only the Dalrotia arrays beside
        /// them reach the XML, so those must be filled for changes to appear there.
        /// </summary>
        [XmlIgnore]
        public BulletinDetail[] ChangedBulletins { get; set; }

        [XmlArray("changedbulletinsetails"), XmlArrayItem("bulletindetail", typeof(DalrotiaBulletinDetail))]
        public DalrotiaBulletinDetail[] ChangedBulletinDetails { get; set; }

        [XmlIgnore]
        public PatchDetail93[] ChangedPatches { get; set; }

        /// <summary>
        /// Items are written as changedpatchedetail elements of DalrotiaPatchDetail93, which
        /// carries the PatchDetails members plus its own.
        /// </summary>
        [XmlArray("changedpatchesdetails"), XmlArrayItem("changedpatchedetail", typeof(DalrotiaPatchDetail93))]
        public DalrotiaPatchDetail93[] ChangedPatchesDetails { get; set; }

        [XmlArray("changedproducts"), XmlArrayItem("changedproduct", typeof(PatchProduct))]
        public PatchProduct[] ChangedProducts { get; set; }

        [XmlElement("error")]
        public String Error { get; set; }

        [XmlElement("patchdetails")]
        public PatchDetails PatchDetails { get; set; }

        [XmlElement("catalogreleasedetails")]
        public CatalogReleaseDetails CatalogReleaseDetails { get; set; }
    }
}
