/*
 * Nested data contracts for a JSON request. HashRequest holds c, id and a P; P holds c, id,
 * timeout and a P2; P2 holds resource, verb and a headers object. Without explicit names, each key
 * matches its property name.
 */
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.ConfigurationChangeRequest
{
    [DataContract]
    public class Headers
    {
        /// <summary>
        /// The Name supplies the dashed header key, which a C# property name cannot contain.
        /// </summary>
        [DataMember(Name = "If-None-Match")]
        public string IfNoneMatch { get; set; }
    }

    [DataContract]
    public class P2
    {
        [DataMember]
        public Headers headers { get; set; }
        [DataMember]
        public string resource { get; set; }
        [DataMember]
        public string verb { get; set; }
    }

    [DataContract]
    public class P
    {
        [DataMember]
        public string c { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public P2 p { get; set; }
        /// <summary>
        /// An unset timeout serializes as 0.
        /// </summary>
        [DataMember]
        public int timeout { get; set; }
    }

    [DataContract]
    public class HashRequest
    {
        [DataMember]
        public string c { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public P p { get; set; }
    }
}
