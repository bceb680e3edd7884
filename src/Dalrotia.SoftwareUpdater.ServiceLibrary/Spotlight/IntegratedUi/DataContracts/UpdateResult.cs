using System;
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
    public class UpdateResult : Result
    {
        [DataMember]
        public ProductIdentifier Product { get; set; }

        [DataMember]
        public DateTimeOffset? FinishedTimeStamp { get; set; }
    }
}
