/*
 * Like UserLicenseResponse, except that data holds an array of licence resources.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.UserLicenseData.Response
{
    [DataContract]
    public class UserLicensesResponse
    {
        [DataMember(Name = "data")]
        public Data1[] data { get; set; }
    }
}
