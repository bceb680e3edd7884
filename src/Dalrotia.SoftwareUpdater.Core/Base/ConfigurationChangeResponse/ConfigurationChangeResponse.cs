using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.ConfigurationChangeResponse
{
    /// <summary>
    /// The DataContract makes the serializer take the dashed "Content-Type" key for ContentType;
    /// the other classes have none and serialize every public property under its own name.
    /// </summary>
    [DataContract]
    public class Headers
    {
        [DataMember(Name = "Content-Type")]
        public string ContentType { get; set; }

        [DataMember]
        public string Etag { get; set; }
    }

    /// <summary>
    /// One error entry of a configuration-change reply; all fields are strings.
    /// </summary>
    public class Error
    {
        [DataMember]
        public string detail { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public string title { get; set; }
    }

    public class Body
    {
        [DataMember]
        public List<Error> errors { get; set; }
    }

    public class P
    {
        [DataMember]
        public Body body { get; set; }

        [DataMember]
        public Headers headers { get; set; }

        [DataMember]
        public List<object> status { get; set; }
    }

    /// <summary>
    /// Root of the configuration-change reply; errors are read from p.body.errors.
    /// </summary>
    public class ResponseObject
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public P p { get; set; }

        [DataMember]
        public string r { get; set; }
    }
}
