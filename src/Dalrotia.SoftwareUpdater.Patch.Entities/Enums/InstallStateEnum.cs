using System;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Enums
{
    /// <summary>
    /// OPSWAT.Engines.Assessment.MissingPatch.InstallState
    /// </summary>
    [Serializable]
    public enum InstallStateEnum : byte
    {
        /// <summary>
        ///Either this patch has not been evaluated yet, or OPSWAT.Engines.Assessment.NetworkAssessmentEngine.verifyMissingPatches()
        ///	has run but was unable to determine whether the patch is missing or not missing
        /// </summary>
        InstallStateNoTestsDone = 0,

        /// <summary>
        /// The patch is in the process of being installed
        /// </summary>
        InstallStateInstalled = 1,

        /// <summary>
        /// The patch is not missing because the installed files are newer
        /// </summary>
        InstallStateNotMissing = 2,
        
        /// <summary>
        /// The patch is missing, none of the possible conditions are true
        /// </summary>
        InstallStateMissing = 3,
    }

}
