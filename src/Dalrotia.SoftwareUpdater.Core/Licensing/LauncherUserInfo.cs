/*
 * Carries a launcher token and the user's first and last name, each marked as a serialized data
 * member.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public class LauncherUserInfo
    {
        [DataMember]
        public string LauncherToken { get; set; }

        [DataMember]
        public string UserFirstName { get; set; }

        [DataMember]
        public string UserLastName { get; set; }
    }
}
