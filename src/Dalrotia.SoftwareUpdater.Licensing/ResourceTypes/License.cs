using System;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Licensing.ResourceTypes
{
    public enum LicenseType
    {
        Basic,
        Trial,
        Upgrade
    }

    /// <summary>
    /// The attributes of the launcher's "licenses" resource: the licence of one app.
    /// </summary>
    [DataContract(Name = "license")]
    public class License
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "type")]
        public LicenseType Type { get; set; }

        [DataMember(Name = "expiration_date")]
        public DateTime ExpirationDate { get; set; }

        [DataMember(Name = "expired")]
        public bool Expired { get; set; }

        [DataMember(Name = "subscription")]
        public int Subscription { get; set; }

        public DateTime GetExpirationDateAsUtc() => ExpirationDate.ToUniversalTime();
    }

    /// <summary>
    /// The attributes of the launcher's "profiles" resource: the signed-in user.
    /// </summary>
    [DataContract(Name = "profile")]
    public class ProfileInfoData
    {
        [DataMember(Name = "first_name")]
        public string FirstName { get; set; }

        [DataMember(Name = "last_name")]
        public string LastName { get; set; }
    }
}
