/*
 * Callback side of the notification service: a one-way signal with no arguments, sent to connected
 * clients.
 */
using System.ServiceModel;

namespace Dalrotia.Spotlight.Service.Plugin.SoftwareUpdater.SwuNotificationService
{
    [ServiceContract]
    public interface ISwuNotificationServiceClient
    {
        [OperationContract(IsOneWay = true)]
        void NotifyClient();
    }
}
