using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    /// <summary>
    /// NOTE: This should be a DTO object only. So avoid adding any methotd inside.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class Result
    {
        /// <summary>
        /// Canceled jobs count as Successful here as well.
        /// </summary>
        [DataMember]
        public ResultStateCode StateCode { get; set; }

        [DataMember]
        public bool RestartRequired { get; set; }

        /// <summary>
        /// Code and message of a failure.
        /// </summary>
        [DataMember]
        public ErrorInfo Error { get; set; }
    }
}
