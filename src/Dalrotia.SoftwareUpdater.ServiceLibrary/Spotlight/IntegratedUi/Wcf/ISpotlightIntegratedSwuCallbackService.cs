/*
 * One-way callbacks the integrated service sends to its client, for status changes and for new
 * last update attempt timestamps. The service does not wait for the client to handle them.
 */
using System;
using System.ServiceModel;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf
{
    [ServiceContract]
    public interface ISpotlightIntegratedSwuCallbackService
    {
        [OperationContract(IsOneWay = true)]
        void OnStatusChanged(Status status);

        [OperationContract(IsOneWay = true)]
        void OnLastUpdateAttemptTimeStampChanged(DateTimeOffset timeStamp);
    }
}
