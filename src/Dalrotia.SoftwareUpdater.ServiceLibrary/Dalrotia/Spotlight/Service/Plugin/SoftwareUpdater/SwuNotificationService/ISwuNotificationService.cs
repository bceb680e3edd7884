/*
 * Duplex WCF contract: a client sends a string note as a request-reply call, and the service calls
 * back through ISwuNotificationServiceClient.
 */
using System.ServiceModel;

namespace Dalrotia.Spotlight.Service.Plugin.SoftwareUpdater.SwuNotificationService
{
    [ServiceContract(CallbackContract = typeof(ISwuNotificationServiceClient))]
    public interface ISwuNotificationService
    {
        [OperationContract]
        void SendNotification(string note);
    }
}
