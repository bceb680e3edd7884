/*
 * Identifies one manifest component by id and name, with a boolean status, as elements of manifest
 * XML.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest
{
	[Serializable]
	public class ManifestComponent
	{
		[XmlElement("componentid")]
        public string ComponentId { get; set; }

        [XmlElement("componentname")]
        public string ComponentName { get; set; }

        [XmlElement("status")]
        public bool Status { get; set; }
	}
}
