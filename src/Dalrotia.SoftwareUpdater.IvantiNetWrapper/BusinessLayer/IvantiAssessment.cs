/*
 * Wraps an AssessmentManager so callers can run patch scans and look up per-patch download methods
 * through IAssessment. The constructor builds the manager once, and StartScan and
 * GetDownloadMethod pass their arguments to it unchanged. Dispose releases the shared
 * MetaDataManager found by the same combined licensing password, then the scan manager.
 */
using System;
using Dalrotia.SoftwareUpdater.IvantiAdapter.Manager;
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;

namespace Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer
{
    using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;

    /// <summary>
    /// Assessment object for Ivanti
    /// </summary>
    public class IvantiAssessment : IAssessment
    {
        private string _catalogPath;
        private string _licensingPassword;
        private string _logResultXmlFilename;
        private bool _traceEnabled;
        private string _traceLogPath;
        private AssessmentManager _scanManager;

        #region constructor

        public IvantiAssessment(string licensingPassword, string catalogPath, string logResultXmlFilename, bool traceEnabled, string traceLogPath)
        {
            // The stored password is the caller's value with the Kdec result appended; Dispose
            // relies on this exact combined value to reach the matching shared metadata instance.
            _licensingPassword = licensingPassword + new Kdec().Fetch();
            _catalogPath = catalogPath;
            _logResultXmlFilename = logResultXmlFilename;
            _traceEnabled = traceEnabled;
            _traceLogPath = traceLogPath;
            _scanManager = new AssessmentManager(_catalogPath, _licensingPassword, _traceEnabled, traceLogPath);
        }

        #endregion

        public ScanResults StartScan(SeverityLevelEnum[] securityPatchesSeverity, SeverityLevelEnum[] nonSecurityPatchesSeverity)
        {
            // Both severity arrays go to the manager as given; any filtering by them happens
            // there.
            return _scanManager.Scan(securityPatchesSeverity, nonSecurityPatchesSeverity);
        }

        /// <summary>
        /// Implementation of IAssessment.GetDownloadMethod to provide the communication with above adapter.
        /// </summary>
        /// <param name="patchGuid"> patch guid </param>
        /// <returns> type of download </returns>
        public int GetDownloadMethod(Guid patchGuid)
        {
            return _scanManager.getDownloadMethod(patchGuid);
        }

        public void Dispose()
        {
            // The shared metadata instance is disposed before the scan manager.
            MetaDataManager.GetSharedInstance(_licensingPassword).Dispose();
            _scanManager?.Dispose();
        }
    }
}
