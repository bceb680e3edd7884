/*
 * Describes one downloadable file by its address and size, written as uri and downloadsize
 * elements.
 */
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Manifest
{	
	[Serializable]
	public class DownloadInfo
	{
		[XmlElement("uri")]
        public string Uri { get; set; }

        [XmlElement("downloadsize")]
        public long DownloadSize { get; set; }
	}
}
