/*
 * Data contract for a launcher notification message. The DataMember names map the readable
 * property names onto short JSON keys: Command travels as "c", MessageText as "m",
 * NotificationType as "d" and Duration as "a".
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.NotificationMessage
{
    [DataContract]
    public class P
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "a")]
        public int Duration { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        [DataMember(Name = "m")]
        public string MessageText { get; set; }

        [DataMember(Name = "d")]
        public string NotificationType { get; set; }
    }

    [DataContract]
    public class LauncherNotification
    {
        [DataMember(Name = "c")]
        public string Command { get; set; }

        [DataMember(Name = "p")]
        public P p { get; set; }
    }
}
