/*
 * Scan result for mocked mode that also carries the found products as an array of
 * identifier-product pairs, a form that the data contract can serialize.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;
using Product = Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts.Product;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    [DataContract]
    public class MockedScanResult : ScanResult
    {
        [DataMember]
        public KeyValuePair<ProductIdentifier, Product>[] FoundProductsArray { get; internal set; }
    }
}
