/*
 * Contract for a scan filtered by separate severity sets for security and non-security patches,
 * returning ScanResults.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces
{
    public interface IAssessmentManager
    {
        ScanResults Scan(SeverityLevelEnum[] securityPatchesSeverity, SeverityLevelEnum[] nonSecurityPatchesSeverity);
    }
}
