/*
 * WCF contract for pushing an integer percentage to a client, one-way and without a reply.
 */
using System.ServiceModel;

namespace Dalrotia.Spotlight.Common.Interface.Issues.Details
{
    [ServiceContract]
    public interface ISoftwareUpdaterSpotlightClient
    {
        [OperationContract(IsOneWay = true)]
        void NotifyClient(int percentage);
    }
}
