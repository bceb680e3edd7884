/*
 * Data contract for a JSON status response about an app. Property names carry a leading
 * underscore, while the DataMember names give the actual keys, such as bundle_id and app_version.
 * Values such as the dates and protected are kept as raw strings, and parsing is left to callers.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Bundle.DataObjects
{
    [DataContract]
    public class About
    {
        [DataMember(Name = "version")]
        public string _Version { get; set; }
    }

    [DataContract]
    public class Status
    {
        [DataMember(Name = "about")]
        public About _About { get; set; }
    }

    [DataContract]
    public class Response
    {
        [DataMember(Name = "status")]
        public Status _Status { get; set; }

        [DataMember(Name = "service")]
        public string _Service { get; set; }

        [DataMember(Name = "app_status")]
        public string _AppStatus { get; set; }

        /// <summary>
        /// Typed as object, so the key may hold null or any JSON value without failing
        /// deserialization.
        /// </summary>
        [DataMember(Name = "date_churned")]
        public object _DateChurned { get; set; }

        [DataMember(Name = "date_updated")]
        public string _DateUpdated { get; set; }

        [DataMember(Name = "state")]
        public string _State { get; set; }

        [DataMember(Name = "protected")]
        public string _Protected { get; set; }

        [DataMember(Name = "date_added")]
        public string _DateAdded { get; set; }

        [DataMember(Name = "bundle_id")]
        public string _BundleId { get; set; }

        [DataMember(Name = "app_version")]
        public string _AppVersion { get; set; }

        [DataMember(Name = "download_source")]
        public string _DownloadSource { get; set; }
    }
}
