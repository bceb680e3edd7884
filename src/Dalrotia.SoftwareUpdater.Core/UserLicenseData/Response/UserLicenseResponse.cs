/*
 * Data contract for a response that holds a single licence resource under data.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response
{
    [DataContract]
    public class UserLicenseResponse
    {
        [DataMember(Name = "data")]
        public Data1 data { get; set; }
    }
}
