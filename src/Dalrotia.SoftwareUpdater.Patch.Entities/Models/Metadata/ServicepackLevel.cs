/*
 * One service pack of a product: its name, id, ordinal and dates, listed under PatchProduct. End
 * of life stays as text, while the created and updated text dates are parsed on read.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    public class ServicepackLevel
    {
        [XmlElement("servicepackname")]
        public string ServicePackName { get; set; }

        [XmlElement("servicepackid")]
        public string ServicePackId { get; set; }

        [XmlElement("servicepackordinal")]
        public int ServicePackOrdinal { get; set; }

        [XmlElement("endoflifedate")]
        public string EndOfLifeDate { get; set; }

        [XmlElement("createddate")]
        public string CreatedDateShavlik { get; set; }

        [XmlElement("updateddate")]
        public string UpdatedDateShavlik { get; set; }

        /// <summary>
        /// Recomputed at each access and never serialized; text that isn't year/month/day numbers
        /// gives DateTime.MinValue, and UpdatedDate follows the same rule.
        /// </summary>
        [XmlIgnore]
        public DateTime CreatedDate
        {
            get { return DateTimeHelper.ShavlikDateStringtoDateTime(this.CreatedDateShavlik); }
        }

        [XmlIgnore]
        public DateTime UpdatedDate
        {
            get { return DateTimeHelper.ShavlikDateStringtoDateTime(this.UpdatedDateShavlik); }
        }
    }
}
