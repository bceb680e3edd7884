/*
 * Data-contract types that shape JSON for DataContractJsonSerializer: SignedConfiguration pairs a
 * list of RootObject entries with a signature string, Headers carries three header values, and To
 * and From each wrap a Data reference made of an id and a type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Common;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    [DataContract]
    public class SignedConfiguration
    {
        [DataMember]
        public List<RootObject> Data { get; set; }

        /// <summary>
        /// Only this member is renamed, so the JSON key is lowercase "signature" while the list
        /// keeps the key "Data".
        /// </summary>
        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// The Name values let hyphenated header keys, which cannot be C# identifiers, map onto the
    /// properties.
    /// </summary>
    [DataContract]
    public class Headers
    {
        /**
        * ETag header
        */
        [DataMember]
        public string Etag { get; set; }

        /**
        * Content-Type header
        */
        [DataMember(Name = "Content-Type")]
        public string ContentType { get; set; }

        /**
        * Content-Signature header
        */
        [DataMember(Name = "Content-Signature")]
        public string Signature { get; set; }
    }

    [DataContract]
    public class Data
    {
        /// <summary>
        /// With no Name given, these lowercase property names are the JSON keys as written.
        /// </summary>
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string type { get; set; }
    }

    /// <summary>
    /// To and From have the same shape; only the class name differs.
    /// </summary>
    [DataContract]
    public class To
    {
        [DataMember]
        public Data data { get; set; }
    }

    [DataContract]
    public class From
    {
        [DataMember]
        public Data data { get; set; }
    }
}
