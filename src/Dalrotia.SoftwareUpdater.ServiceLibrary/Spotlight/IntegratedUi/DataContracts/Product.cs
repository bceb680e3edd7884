/*
 * WCF data contract describing one product as sent to the UI, filled by ProductConverter.
 */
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
    public class Product
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ProductIdentifier Id { get; set; }

        [DataMember]
        public ProductState ProductState { get; set; }
        
        /// <summary>
        /// Its BitmapData is null when the icon could not be fetched or decoded.
        /// </summary>
        [DataMember]
        public ProductIcon ProductIcon { get; set; }

        [DataMember]
        public ProductVersion ProductVersion { get; set; }

        /// <summary>
        /// Null when the product is up to date; set only when the NeedUpgrade flag is present.
        /// </summary>
        [DataMember]
        public ProductVersion AvailableProductVersion { get; set; }

        [DataMember]
        public ProductUpdateSeverity ProductUpdateSeverity { get; set; }

        /// <summary>
        /// Null when the product's default URL is missing or not a valid absolute URI.
        /// </summary>
        [DataMember]
        public System.Uri ManualUpdateUrl { get; set; }
    }
}
