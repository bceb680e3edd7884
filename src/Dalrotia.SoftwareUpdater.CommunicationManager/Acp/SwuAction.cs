/*
 * Serialized as the swu-action resource type with command and id attributes; Id can be set only
 * within its own assembly.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System.Runtime.Serialization;

    [DataContract(Name = "swu-action")]
    public class SwuAction
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; internal set; }
    }
}
