using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata
{
    /// <summary>
    /// ST.Engines.Metadata.PatchDetail93
    /// </summary>
    public class DalrotiaPatchDetail93 : PatchDetails
    {
        /// <summary>
        /// last date this patch was updated
        /// </summary>		
        public DateTime DateUpdated { get; set; }

        /// <summary>
        /// informational comments about the patch.
        /// </summary>		
        public string InformationalComment { get; set; }

        /// <summary>
        /// is the pach currently deployable
        /// </summary>		
        public bool IsDeployable { get; set; }

        /// <summary>
        /// set of replacement patches
        /// </summary>
        [XmlIgnore]
        public IReadOnlyList<Guid> ReplacementPatches { get; set; }

        /// <summary>
        /// patch severity - SeverityLevelEnum
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// The unique Id of this patch
        /// </summary>		
        public Guid Uid { get; set; }

        /// <summary>
        /// True if the patch is uninstallable otherwise false.
        /// </summary>		
        public bool Uninstallable { get; set; }
    }
}
