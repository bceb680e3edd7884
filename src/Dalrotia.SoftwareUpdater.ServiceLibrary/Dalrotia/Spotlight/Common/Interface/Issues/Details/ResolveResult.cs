/*
 * Serializable outcome of resolving an issue: an integer result code plus whether a reboot is
 * required.
 */
using System.Runtime.Serialization;

namespace Dalrotia.Spotlight.Common.Interface.Issues.Details
{
    [DataContract]
    public class ResolveResult
    {
        public ResolveResult(int result, bool rebootRequired)
        {
            Result = result;
            RebootRequired = rebootRequired;
        }

        [DataMember]
        public int Result { get; set; }
        [DataMember]
        public bool RebootRequired { get; set; }
    }
}
