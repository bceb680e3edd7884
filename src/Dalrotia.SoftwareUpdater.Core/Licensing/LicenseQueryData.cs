/*
 * Property bags for licence entries in a backend query response. A Datum carries an id, a type,
 * licence attributes and links to an app, a device, a licence and a user, and each link wraps only
 * an id and a type. LicenseBackendResponse reads the attributes and the device link to build its
 * per-hardware-id map.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class Data3
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class Device
    {
        public Data3 data { get; set; }
    }

    public class Data4
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class App
    {
        public Data4 data { get; set; }
    }

    /// <summary>
    /// The activation code a licence relates to; the same shape as App.
    /// </summary>
    public class ActivationCode : App
    {
    }

    public class Data5
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class User2
    {
        public Data5 data { get; set; }
    }

    public class Data6
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class License
    {
        public Data6 data { get; set; }
    }

    public class Relationships2
    {
        public App app { get; set; }
        /// <summary>
        /// GetLicensesPerHardwareId dereferences device.data.id without null checks, so a licence
        /// with no device link throws there.
        /// </summary>
        public Device device { get; set; }
        public License license { get; set; }
        public User2 user { get; set; }
    }

    public class Attributes2
    {
        /// <summary>
        /// This becomes DeviceLimit. Every attribute except key is copied to a LicenseBackendData
        /// field with a similar name.
        /// </summary>
        public int devices_limit { get; set; }
        public string expiration_date { get; set; }
        public string key { get; set; }
        public int runtime { get; set; }
        public string runtime_unit { get; set; }
        public int subscription { get; set; }
        public string subscription_type { get; set; }
        public string type { get; set; }
    }

    public class Datum
    {
        public Attributes2 attributes { get; set; }
        public string id { get; set; }
        public Relationships2 relationships { get; set; }
        public string type { get; set; }
    }

}
