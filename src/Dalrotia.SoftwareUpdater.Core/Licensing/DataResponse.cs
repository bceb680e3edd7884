/*
 * Property bags that mirror related resources in a backend licence response. An Included entry
 * carries an id, a type, device-like attributes and relationship links to a partner and a user,
 * and each link wraps only an id and a type.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class Data
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class Partner
    {
        public Data data { get; set; }
    }

    public class Data2
    {
        public string id { get; set; }
        public string type { get; set; }
    }

    public class User
    {
        public Data2 data { get; set; }
    }

    public class Relationships
    {
        public Partner partner { get; set; }
        public User user { get; set; }
    }

    public class Others
    {
        public string agver { get; set; }
        public string dlSource { get; set; }
        public bool hasEvalAVLicense { get; set; }
        public bool hasPaidAVLicense { get; set; }
    }

    public class Attributes
    {
        public object brand { get; set; }
        public string country { get; set; }
        public string date_added { get; set; }
        public object date_churned { get; set; }
        public string date_updated { get; set; }
        /// <summary>
        /// This is the key of the map that GetLicensesPerHardwareId builds; when several licences
        /// point to one hardware id, the first licence seen wins.
        /// </summary>
        public string hardware_id { get; set; }
        public bool hidden { get; set; }
        public object model { get; set; }
        public string name { get; set; }
        public string os { get; set; }
        public Others others { get; set; }
        public string state { get; set; }
        public string type { get; set; }
        public int user_state { get; set; }
    }

    /// <summary>
    /// GetLicensesPerHardwareId matches a licence's device link id against this id and takes
    /// attributes.hardware_id from the match; an entry with an empty id or hardware_id is skipped.
    /// </summary>
    public class Included
    {
        public Attributes attributes { get; set; }
        public string id { get; set; }
        public Relationships relationships { get; set; }
        public string type { get; set; }
    }
}
