/*
 * Serializable detail record for an outdated updater issue, carrying the id, state, display name,
 * icon, and current and new version strings as data members.
 */
using System.Runtime.Serialization;

namespace Dalrotia.Spotlight.Common.Interface.Issues.Details
{
    [DataContract]
    public class OutdatedSoftwareUpdaterIssueDetail : IIssueDetail
    {
        /// <summary>
        /// Id starts as an empty string while the other string members stay null.
        /// </summary>
        public OutdatedSoftwareUpdaterIssueDetail()
        {
            Id = string.Empty;
        }

        public OutdatedSoftwareUpdaterIssueDetail(string id, State state, string displayName, string icon, string currentVersion, string newVersion)
        {
            Id = id;
            State = state;
            DisplayName = displayName;
            Icon = icon;
            CurrentVersion = currentVersion;
            NewVersion = newVersion;
        }

        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public State State { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string Icon { get; set; }
        [DataMember]
        public string CurrentVersion { get; set; }
        [DataMember]
        public string NewVersion { get; set; }
    }
}
