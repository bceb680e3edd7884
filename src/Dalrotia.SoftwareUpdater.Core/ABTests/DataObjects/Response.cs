/*
 * Data contract for a JSON response: a "styles" object holding one boolean flag, plus a "client"
 * string. The DataMember names give the exact keys.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.ABTests.DataObjects
{
    [DataContract]
    public class Styles
    {
        [DataMember(Name = "quotaEnabled")]
        public bool QuotaEnabled { get; set; }
    }

    [DataContract]
    public class Response
    {
        [DataMember(Name = "styles")]
        public Styles Styles { get; set; }

        [DataMember(Name = "client")]
        public string Client { get; set; }
    }
}
