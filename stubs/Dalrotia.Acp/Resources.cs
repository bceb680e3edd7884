// Stand-in for the maker's ACP library (Dalrotia.Acp): the launcher's app-status and quick-action resources.
using System.Runtime.Serialization;
using ServiceStack.Text;

namespace Dalrotia.Acp.Resources
{
    [DataContract(Name = "app-status")]
    public class AppStatus
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "display_text")]
        public string DisplayText { get; set; }
    }

    /// <summary>
    /// A button the launcher shows for the app; a click sends ActionPayload with ActionVerb to ActionUri.
    /// </summary>
    [DataContract(Name = "quickaction")]
    public class QuickAction
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "order")]
        public int Order { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "action_verb")]
        public string ActionVerb { get; set; }

        [DataMember(Name = "action_uri")]
        public string ActionUri { get; set; }

        [DataMember(Name = "action_payload")]
        public JsonObject ActionPayload { get; set; }
    }
}
