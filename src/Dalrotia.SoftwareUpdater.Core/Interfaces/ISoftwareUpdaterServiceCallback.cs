/*
 * Calls back into clients: job progress as a ClientJobProgress object or as a serialized string,
 * plus product-change and general-message notices as strings named after ILayer's event argument
 * types.
 */
using System.ServiceModel;
using Dalrotia.SoftwareUpdater.Core.Base;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    [ServiceContract]
    public interface ISoftwareUpdaterServiceCallback
    {
        [OperationContract]
        void OnCallbackJobProgressService2Client(ClientJobProgress jobProgress);

        [OperationContract]
        void OnCallbackJobProgressToLayer(string serializedJobProgress);

        [OperationContract]
        void OnProductChangeNotificationToLayer(string serializedStringProductEventArg);

        [OperationContract]
        void OnGeneralMessageNotificationToLayer(string serializedStringGeneralMessageEventArg);
    }
}
