/*
 * Duplex WCF contract for the integrated UI. Clients start a scan, or an update of one product,
 * and each call returns a bool. Clients can also query the last scan result, the current status
 * and the last update attempt time, which is nullable so it can be absent. Changes are pushed
 * through ISpotlightIntegratedSwuCallbackService.
 */
using System;
using System.ServiceModel;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf
{
    
    [ServiceContract(CallbackContract = typeof(ISpotlightIntegratedSwuCallbackService))]
    public interface ISpotlightIntegratedSwuService
    {
        [OperationContract]
        bool InitiateScan();

        [OperationContract]
        bool InitiateUpdate(ProductIdentifier product);

        [OperationContract]
        ScanResult GetLastScanResult();

        [OperationContract]
        Status GetStatus();

        [OperationContract]
        Nullable<DateTimeOffset> GetLastUpdateAttemptTimeStamp();
    }
}
