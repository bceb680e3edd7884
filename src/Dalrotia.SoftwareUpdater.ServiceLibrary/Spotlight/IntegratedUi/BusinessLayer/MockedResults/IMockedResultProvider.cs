/*
 * Supplies mocked scan and update results, shaped by IMockedSettings, and marks a given product as
 * updated in the scan result.
 */
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public interface IMockedResultProvider
    {
        ScanResult GetLastScanResult();

        ScanResult GetScanResult(IMockedSettings mockedSettings);

        UpdateResult GetUpdateResult(ProductIdentifier productIdentifier, IMockedSettings mockedSettings);

        void MarkApplicationAsUpdatedInScanResult(ProductIdentifier productIdentifier);
    }
}
