/*
 * Data contracts for the JSON reply to an install-instruction request. The root wraps P, and P
 * wraps P2, which holds the headers, a status list and a body. The body's data list holds one
 * Datum per entry, each with Attributes and a Relationships, App, Data link. Keys equal the
 * property names unless a DataMember Name is given.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dalrotia.SoftwareUpdater.Core.Base.InstallInstructionsResponse
{
    [DataContract]
    public class Headers
    {
        /// <summary>
        /// Dashed header names such as Content-Type and Content-Signature need explicit Names. The
        /// Content-Signature value lands in Signature.
        /// </summary>
        [DataMember(Name = "Content-Type")]
        public string ContentType { get; set; }

        [DataMember]
        public string Etag { get; set; }

        [DataMember(Name = "Content-Signature")]
        public string Signature { get; set; }
    }

    [DataContract]
    public class Data
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string type { get; set; }
    }

    [DataContract]
    public class App
    {
        [DataMember]
        public Data data { get; set; }
    }

    [DataContract]
    public class Relationships
    {
        [DataMember]
        public App app { get; set; }
    }

    [DataContract]
    public class Attributes
    {
        /// <summary>
        /// Typed as object, so a null, a string or another JSON value can all deserialize here.
        /// </summary>
        [DataMember]
        public object binary_integrity_sha { get; set; }

        [DataMember]
        public string download_url { get; set; }

        [DataMember]
        public string install_parameter { get; set; }

        [DataMember]
        public string language { get; set; }

        /// <summary>
        /// Item types are left open, and callers must cast each element.
        /// </summary>
        [DataMember]
        public List<object> platform_architectures { get; set; }

        [DataMember]
        public List<object> post_install_dependencies { get; set; }

        [DataMember]
        public List<object> pre_install_dependencies { get; set; }

        [DataMember]
        public string service_installable { get; set; }

        [DataMember]
        public string version { get; set; }
    }

    [DataContract]
    public class Datum
    {
        [DataMember]
        public Attributes attributes { get; set; }

        /// <summary>
        /// Datum.id is an int while Data.id is a string, so the two ids deserialize differently.
        /// </summary>
        [DataMember]
        public int id { get; set; }

        [DataMember]
        public Relationships relationships { get; set; }

        [DataMember]
        public string type { get; set; }
    }

    [DataContract]
    public class Body
    {
        [DataMember]
        public List<Datum> data { get; set; }
    }

    [DataContract]
    public class P2
    {
        [DataMember]
        public Body body { get; set; }

        [DataMember]
        public Headers headers { get; set; }

        [DataMember]
        public List<object> status { get; set; }
    }

    [DataContract]
    public class P
    {
        /// <summary>
        /// The root and P each hold a member named p, so the body is reached as root.p.p.body.
        /// </summary>
        [DataMember]
        public P2 p { get; set; }
    }

    [DataContract]
    public class InstallInstructionResponse
    {
        [DataMember]
        public P p { get; set; }
    }
}
