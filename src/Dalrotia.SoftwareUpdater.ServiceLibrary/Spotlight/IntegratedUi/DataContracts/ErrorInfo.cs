/*
 * WCF data contract for a failure's numeric code and message; when a scan or update throws, the
 * service fills only Message.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class ErrorInfo
    {
        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
