using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    /// <summary>
    /// NOTE: This should be a DTO object only. So avoid adding any methotd inside.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class ScanResult : Result
    {
        [DataMember]
        public DateTimeOffset? FinishedTimeStamp { get; set; }
        
        /// <summary>
        /// Initialized to an empty dictionary, so a result with no products has a count of 0 rather
        /// than null.
        /// </summary>
        [DataMember]
        public Dictionary<ProductIdentifier, Product> FoundProducts { get; set; } = new Dictionary<ProductIdentifier, Product>();
    }
}
