/*
 * WCF contract with a duplex callback: Scan takes a flag for a new scan and returns a string, and
 * Resolve acts on an outdated-software issue detail.
 */
using System.ServiceModel;
using Dalrotia.Spotlight.Common.Interface.Issues.Details;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight
{
    [ServiceContract(CallbackContract = typeof(ISoftwareUpdaterSpotlightClient))]
    public interface ISwuSpotlightService
    {
        [OperationContract]
        string Scan(bool newScan);

        [OperationContract]
        ResolveResult Resolve(OutdatedSoftwareUpdaterIssueDetail item);
    }
}
