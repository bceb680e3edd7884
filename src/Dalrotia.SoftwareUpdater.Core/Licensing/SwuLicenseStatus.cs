using System;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    /// <summary>
    /// The licence as the product sees it; a new one is the free licence.
    /// </summary>
    [DataContract]
    public class SwuLicenseStatus : ICloneable
    {
        public SwuLicenseStatus()
        {
        }

        public SwuLicenseStatus(string appId)
        {
            AppId = appId;
        }

        [DataMember] public string AppId { get; set; }
        [DataMember] public LicenseTypes LicenseType { get; set; } = LicenseTypes.Free;
        [DataMember] public DateTime ExpirationDate { get; set; }
        [DataMember] public DateTime SubscriptionExpirationDate { get; set; }
        [DataMember] public bool HasSubscription { get; set; }

        /// <summary>
        /// Shallow copy. Every member is a string, an enum, a bool or a DateTime, so the copy
        /// shares nothing that can be changed.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            // The "u" format prints the values as stored, without converting them to UTC.
            return $"{AppId}: {LicenseType}, expires {ExpirationDate:u}, subscription {HasSubscription} until {SubscriptionExpirationDate:u}";
        }
    }
}
