/*
 * WCF contract with one operation that shows a toast; the license type travels as a string.
 */
using System.ServiceModel;

namespace Dalrotia.SoftwareUpdater.Core.Interfaces
{
    [ServiceContract]
    public interface IToastNotifications
    {
        [OperationContract]
        bool ShowToastNotification(string message, string licenseType);
    }
}
