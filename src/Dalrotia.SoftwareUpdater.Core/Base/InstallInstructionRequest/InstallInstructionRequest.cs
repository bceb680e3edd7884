/*
 * Data contracts for an install-instruction request sent as JSON, nested as
 * InstallInstructionRequest, then P, P2, Body and Meta, then a list of Filter. Keys equal the
 * lowercase property names, so renaming a property changes the wire format.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.InstallInstructionRequest
{
    [DataContract]
    public class Filter
    {
        [DataMember]
        public string app { get; set; }
        [DataMember]
        public string device_id { get; set; }
        [DataMember]
        public string language { get; set; }
        [DataMember]
        public string os_version { get; set; }
        [DataMember]
        public string platform_architecture { get; set; }
        [DataMember]
        public string version { get; set; }
    }

    [DataContract]
    public class Meta
    {
        /// <summary>
        /// Because filter is a list, one request can carry several filter objects. Each Filter
        /// field is a plain string, and an unset one serializes as null.
        /// </summary>
        [DataMember]
        public List<Filter> filter { get; set; }
    }

    [DataContract]
    public class Body
    {
        [DataMember]
        public Meta meta { get; set; }
    }

    [DataContract]
    public class P2
    {
        [DataMember]
        public Body body { get; set; }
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
    }

    [DataContract]
    public class InstallInstructionRequest
    {
        [DataMember]
        public string c { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public P p { get; set; }
    }
}
