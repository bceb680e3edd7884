using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Common
{
    /// <summary>
    /// One resource of the signed remote configuration.
    /// </summary>
    [DataContract]
    public class RootObject
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string type { get; set; }
    }
}
