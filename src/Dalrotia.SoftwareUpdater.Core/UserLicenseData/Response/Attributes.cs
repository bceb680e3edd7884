/*
 * Data contract for the attributes of a user licence, with each member bound to a snake_case JSON
 * key. Unlike Attributes2, expiration_date is a DateTime and key is an untyped object.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response
{
    [DataContract]
    public class Attributes
    {
        [DataMember(Name = "devices_limit")]
        public int devices_limit { get; set; }

        [DataMember(Name = "expiration_date")]
        public DateTime expiration_date { get; set; }

        [DataMember(Name = "key")]
        public object key { get; set; }

        [DataMember(Name = "runtime")]
        public int runtime { get; set; }

        [DataMember(Name = "runtime_unit")]
        public string runtime_unit { get; set; }

        [DataMember(Name = "subscription")]
        public int subscription { get; set; }

        [DataMember(Name = "subscription_type")]
        public string subscription_type { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }
    }
}
