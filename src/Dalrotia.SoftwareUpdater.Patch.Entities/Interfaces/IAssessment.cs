/*
 * Defines a scan for missing patches, filtered by separate severity lists for security and
 * non-security patches, plus a download-method lookup per patch.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;
using System;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces
{
    public interface IAssessment
    {
        ScanResults StartScan(SeverityLevelEnum[] securityPatchesSeverity, SeverityLevelEnum[] nonSecurityPatchesSeverity);
        int GetDownloadMethod(Guid patchGuid);
    }
}
