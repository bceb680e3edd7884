/*
 * Deserialized licence query result. It links each licence in data to device entries in included
 * by matching relationships.device.data.id against the entry's id, then indexes the licences by
 * hardware id.
 */
using System.Collections.Generic;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LicenseBackendResponse
    {
        public List<Datum> data { get; set; }
        public List<Included> included { get; set; }

        /// <summary>
        /// Example: a licence with a type and device id "d1", plus an included entry with id "d1"
        /// and hardware_id "H1", gives one entry H1 → that licence. A licence without a type, or
        /// one whose device has no hardware id, is left out. A null data, included, attributes or
        /// relationship chain throws NullReferenceException.
        /// </summary>
        public Dictionary<string, LicenseBackendData> GetLicensesPerHardwareId()
        {
            var licenseBackendDataPerHardwareId = new Dictionary<string, LicenseBackendData>();

            foreach (var licenseDataPerLicence in data)
            {
                LicenseBackendData licenseBackendData = null;
                string hardwareId = null;

                // A whitespace-only type counts as missing. licenseBackendData then stays null,
                // and the licence is dropped at the end.
                if (!string.IsNullOrWhiteSpace(licenseDataPerLicence.attributes.type))
                {
                    licenseBackendData = new LicenseBackendData();

                    licenseBackendData.LicenseType = licenseDataPerLicence.attributes.type;
                    licenseBackendData.RuntimeUnit = licenseDataPerLicence.attributes.runtime_unit;
                    licenseBackendData.SubscriptionType = licenseDataPerLicence.attributes.subscription_type;
                    licenseBackendData.ExpirationDate = licenseDataPerLicence.attributes.expiration_date;
                    licenseBackendData.DeviceLimit = licenseDataPerLicence.attributes.devices_limit;
                    licenseBackendData.Runtime = licenseDataPerLicence.attributes.runtime;
                    licenseBackendData.Subscription = licenseDataPerLicence.attributes.subscription;
                }

                if (!string.IsNullOrEmpty(licenseDataPerLicence.relationships.device.data.id))
                {
                    // The loop does not stop at the first match. If several included entries share
                    // the id, the last one that has a hardware id wins.
                    foreach (var relationAttributes in included)
                    {
                        if (!string.IsNullOrEmpty(relationAttributes.id) && relationAttributes.id == licenseDataPerLicence.relationships.device.data.id)
                        {
                            if (!string.IsNullOrEmpty(relationAttributes.attributes.hardware_id))
                            {
                                hardwareId = relationAttributes.attributes.hardware_id;
                            }
                        }
                    }
                }

                if (hardwareId != null && licenseBackendData != null)
                {
                    // For a repeated hardware id the first licence is kept and later ones are
                    // ignored, where Add alone would throw.
                    if (!licenseBackendDataPerHardwareId.ContainsKey(hardwareId))
                    {
                        licenseBackendDataPerHardwareId.Add(hardwareId, licenseBackendData);
                    }
                }
            }

            return licenseBackendDataPerHardwareId;
        }
    }
}
