/*
 * Flattened licence details for one device, filled by GetLicensesPerHardwareId from a licence's
 * attributes. IsBetaOtc, Expired, HardwareId and AppId are not set there and keep their defaults.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LicenseBackendData
    {
        public int DeviceLimit { get; set; }
        public string ExpirationDate { get; set; }
        public string HardwareId { get; set; }
        public string LicenseType { get; set; }
        public int Runtime { get; set; }
        public string RuntimeUnit { get; set; }
        public int Subscription { get; set; }
        public string SubscriptionType { get; set; }
        public bool IsBetaOtc { get; set; }
        public bool Expired { get; set; }
        public string AppId { get; set; }
    }
}
