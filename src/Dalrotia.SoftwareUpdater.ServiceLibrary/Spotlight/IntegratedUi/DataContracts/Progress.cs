/*
 * WCF data contract for progress; a null Value means no figure is known yet, as in the first
 * status a scan sends.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "It's WCF contract class.")]
    [DataContract]
    public class Progress
    {        
        [DataMember]
        public int? Value { get; set; }
    }
}
