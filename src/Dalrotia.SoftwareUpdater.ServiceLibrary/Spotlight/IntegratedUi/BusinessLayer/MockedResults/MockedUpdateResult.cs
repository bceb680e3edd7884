/*
 * Serializable holder for mocked update outcomes, stored as an array of product identifier and
 * result pairs.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{

    [DataContract]
    public class MockedUpdateResult
    {
        [DataMember]
        public KeyValuePair<ProductIdentifier, Result>[] UpdatableProductsArray { get; internal set; }
    }
}
