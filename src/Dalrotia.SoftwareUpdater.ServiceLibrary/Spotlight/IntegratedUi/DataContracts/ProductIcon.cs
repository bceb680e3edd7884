using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    /// <summary>
    /// NOTE: This should be a DTO object only. So avoid adding any methotd inside.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class ProductIcon
    {
        /// <summary>
        /// PNG bytes decoded from the icon string; null when the extraction failed.
        /// </summary>
        [DataMember]
        public byte[] BitmapData { get; set; }
    }
}
