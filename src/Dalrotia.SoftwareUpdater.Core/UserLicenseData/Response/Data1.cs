/*
 * Data contract for one licence resource: its id, type, attributes and relationships, using the
 * response types in this namespace.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response
{
    [DataContract]
    public class Data1
    {
        [DataMember(Name = "attributes")]
        public Attributes attributes { get; set; }

        [DataMember(Name = "id")]
        public string id { get; set; }

        [DataMember(Name = "relationships")]
        public Relationships relationships { get; set; }

        [DataMember(Name = "type")]
        public string type { get; set; }
    }
}
