/*
 * Product entry from metadata XML, with name, ids, lifecycle fields, architectures and service
 * pack levels. Created and updated dates arrive as text, and the helper parses them on demand.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    public class PatchProduct
    {
        [XmlElement("productname")]
        public string ProductName { get; set; }

        [XmlElement("productid")]
        public int ProductId { get; set; }

        [XmlElement("parentid")]
        public int ParentId { get; set; }

        /// <summary>
        /// EndOfLife stays raw text and is not parsed the way the created and updated dates are.
        /// </summary>
        [XmlElement("endoflife")]
        public string EndOfLife { get; set; }

        [XmlElement("lifecycleurl")]
        public string LifeCycleUrl { get; set; }

        [XmlElement("createddate")]
        public string CreatedDateShavlik { get; set; }

        [XmlElement("updateddate")]
        public string UpdatedDateShavlik { get; set; }

        [XmlArray("architectures"), XmlArrayItem("architecture", typeof(String))]
        public String[] Architectures { get; set; }

        [XmlArray("servicepacklevels"), XmlArrayItem("servicepacklevel", typeof(ServicepackLevel))]
        public ServicepackLevel[] ServicepackLevels { get; set; }

        /// <summary>
        /// Computed at each access and not serialized; "2020/1/15" yields 15 January 2020, while
        /// empty or malformed text yields DateTime.MinValue.
        /// </summary>
        [XmlIgnore]
        public DateTime CreatedDate
        {
            get { return DateTimeHelper.ShavlikDateStringtoDateTime(this.CreatedDateShavlik); }
        }

        /// <summary>
        /// Works the same way from UpdatedDateShavlik.
        /// </summary>
        [XmlIgnore]
        public DateTime UpdatedDate
        {
            get { return DateTimeHelper.ShavlikDateStringtoDateTime(this.UpdatedDateShavlik); }
        }
    }
}
