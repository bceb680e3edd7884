/*
 * Catalog version and build date read from XML; the date stays as text so it round-trips through
 * serialization.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    [XmlRoot("catalogreleasedetails")]
    public class CatalogReleaseDetails
    {
        [XmlElement("error")]
        public String Error { get; set; }

        [XmlElement("catalogversion")]
        public String CatalogVersion { get; set; }

        [XmlElement("builtdate")]
        public String BuiltDateString { get; set; }

        /// <summary>
        /// Parsed again on every read and never serialized; missing or unparsable text yields
        /// DateTime.MinValue instead of an error.
        /// </summary>
        [XmlIgnore]
        public DateTime BuiltDate
        {
            get { return DateTimeHelper.ShavlikDateStringtoDateTime(this.BuiltDateString); }
        }
    }
}
