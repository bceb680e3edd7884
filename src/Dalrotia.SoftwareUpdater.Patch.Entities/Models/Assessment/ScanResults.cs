using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment
{
    /// <summary>
    /// OPSWAT.Engines.Assessment.ScanResults
    /// </summary>
    [XmlRoot("scanresults")]
    public class ScanResults
    {
        /// <summary>
        /// The computer name of the scanned system.
        /// </summary>
        [XmlAttribute("machine")]
        public string Machine { get; set; }

        /// <summary>
        /// The domain name of the scanned system.
        /// </summary>
        [XmlElement("domain")]
        public string Domain { get; set; }

        /// <summary>
        ///  One of the OPSWAT.Engines.Assessment.MachineType enumerations
        /// </summary>
        [XmlElement("machinetype")]
        public int MachineType { get; set; }

        /// <summary>
        /// True if this machine is a server, otherwise false
        /// </summary>
        [XmlElement("isserver")]
        public bool IsServer { get; set; }

        /// <summary>
        /// Set of OPSWAT.Engines.Assessment.ProductScanResults
        /// </summary>
        [XmlArray("productresults"), XmlArrayItem("productresult", typeof(ProductScanResult))]
        public ProductScanResult[] ProductResults { get; set; }

        /// <summary>
        /// Error message in case there is an error scanning the machine
        /// </summary>
        [XmlElement("error")]
        public String Error { get; set; }
    }
}
