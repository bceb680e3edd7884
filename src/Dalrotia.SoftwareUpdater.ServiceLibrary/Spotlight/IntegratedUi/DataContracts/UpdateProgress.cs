/*
 * Update progress contract naming the product being updated; the service sets Product but leaves
 * Value null, so update progress carries no percentage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class UpdateProgress : Progress
    {
        [DataMember]
        public ProductIdentifier Product { get; set; }
    }
}
