/*
 * Relationship links of a user licence. The JSON key activation-code contains a hyphen, so
 * DataMember Name maps it onto activation_code.
 */
using System.Runtime.Serialization;
using Dalrotia.SoftwareUpdater.Core.Licensing;

namespace Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response
{
    [DataContract]
    public class Relationships
    {
        [DataMember(Name = "activation-code")]
        public ActivationCode activation_code { get; set; }

        [DataMember(Name = "app")]
        public App app { get; set; }

        [DataMember(Name = "user")]
        public User user { get; set; }
    }
}
