/*
 * Bulletin data for XML transfer: page link, dates, id, summary and title, with the page Uri and
 * the patch list kept out of the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    [Serializable]
    public class DalrotiaBulletinDetail
    {
        /// <summary>
        /// XML reaches this through BulletinPageText, whose setter builds a new Uri; null clears
        /// it, and text that isn't an absolute URI throws while deserializing.
        /// </summary>
        [XmlIgnore]
        public Uri BulletinPage { get; set; }

        /// <summary>
        /// BulletinPage as the text of its bulletinpage element, as Uri itself can't be serialized.
        /// </summary>
        [XmlElement("bulletinpage")]
        public string BulletinPageText { get => BulletinPage?.OriginalString; set => BulletinPage = value == null ? null : new Uri(value); }

        [XmlElement("dateposted")]
        public DateTime DatePosted { get; set; }

        /// <summary>
        /// Nullable, so a missing daterevised element leaves null.
        /// </summary>
        [XmlElement("daterevised")]
        public DateTime? DateRevised { get; set; }

        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("summary")]
        public string Summary { get; set; }

        [XmlElement("title")]
        public string Title { get; set; }

        /// <summary>
        /// Not serialized, so it stays null after deserialization until code sets it.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyList<Guid> Patches { get; set; }
    }
}
