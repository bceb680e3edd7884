/*
 * Contract for scanning and updating installed products and reading back the last scan results and
 * the last update-attempt time, with an event raised when that time changes.
 */
using System;

using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public interface ISoftwareUpdaterBusinessLayer
    {

        event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged;

        ScanResult Scan(IProgress<int> progress);

        UpdateResult Update(ProductIdentifier productIdentifier);

        ScanResult GetLastScanResults();

        DateTimeOffset? GetLastUpdateAttemptTimeStamp();

    }
}
