using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Packaging;
using System;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment
{
    /// <summary>
    /// OPSWAT.Engines.Assessment.MissingPatch
    /// </summary>
    [Serializable]
    public class MissingPatch
    {
        /// <summary>
        /// Public field rather than a property. XmlSerializer still writes and reads it as
        /// bulletindetail.
        /// </summary>
        [XmlElement("bulletindetail")]
        public DalrotiaBulletinDetail BulletinDetails;

        /// <summary>
        /// Name of the Patch.
        ///</summary>
        [XmlElement("patchname")]
        public string PatchName { get; set; }

        /// <summary>
        /// Client correlation ID for the patch.
        ///</summary>
        [XmlElement("patchid")]
        public Guid PatchId { get; set; }

        /// <summary>
        /// Logical ID of the patch with which this patch is superceded, if any. If this
        /// patch is not superceded by any other patch, then this value is 0.
        ///</summary>
        [XmlElement("replacedbypatchid")]
        public int ReplacedByPatchId { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Metadata.Region
        ///</summary>
        [XmlElement("region")]
        public int Region { get; set; }

        /// <summary>
        /// Client correlation ID for the patch.
        ///</summary>
        [XmlElement("qnumber")]
        public string QNumber { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Metadata.BulletinDetail.XmlBulletinName
        ///</summary>
        [XmlElement("bulletinname")]
        public string BulletinName { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Metadata.SeverityLevelEnum
        ///</summary>
        [XmlElement("severity")]
        public int Severity { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Assessment.MissingPatch.InstallStateEnum
        ///</summary>
        [XmlElement("installstate")]
        public int InstallState { get; set; }

        /// <summary>
        /// The string to be shown to the user to explain the InstallState. This could vary depending on the language passed during ModelApi.initialize().
        ///</summary>
        [XmlElement("installstatenote")]
        public string InstallStateNote { get; set; }

        /// <summary>
        /// True if the patch is a custom patch (provided  by third party), and false
        /// if it is not (provided by the patch vendor).
        ///</summary>
        [XmlElement("iscustompatch")]
        public bool IsCustomPatch { get; set; }

        /// <summary>
        /// OPSWAT.Engines.Assessment.PatchDetectionTestResults
        ///</summary>
        [XmlElement("patchdetectiontestresults")]
        public PatchDetectionTestResults PatchDetectionTestResults { get; set; }

        /// <summary>
        /// Extra field for download information
        /// </summary>
        [XmlIgnore]
        public DownloadInformation DownloadInformation { get; set; }
    }
}
