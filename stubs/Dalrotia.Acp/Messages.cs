// Stand-in for the maker's ACP library (Dalrotia.Acp): request/answer messages and their JSON:API documents.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Dalrotia.Acp.Messages.JsonApi;
using ServiceStack;
using ServiceStack.Text;

namespace Dalrotia.Acp.Messages
{
    public class Request
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Verb { get; set; }

        public string Host { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// The JSON document sent with the request, if any.
        /// </summary>
        public string Body { get; set; }

        internal Action<Response> ReplyTo { get; set; }

        public static Request Create(string verb, string host, string path)
        {
            return new Request { Verb = verb, Host = host, Path = path };
        }

        public static Request<T> Create<T>(string verb, string host, string path, Resource<T> payloadData)
        {
            return new Request<T> { Verb = verb, Host = host, Path = path, Body = new SingleResourceDocument<T> { Data = payloadData }.ToJson() };
        }

        internal Request<T> As<T>()
        {
            return this as Request<T> ?? new Request<T> { Id = Id, Verb = Verb, Host = Host, Path = Path, Body = Body, ReplyTo = ReplyTo };
        }
    }

    public class Response
    {
        public int Status { get; set; }

        /// <summary>
        /// The JSON document of the answer; empty for an error.
        /// </summary>
        public string Body { get; set; }

        public JsonObject PayloadData => string.IsNullOrEmpty(Body) ? null : JsonObject.Parse(Body);
    }
}

namespace Dalrotia.Acp.Messages.JsonApi
{
    public class Request<T> : Request
    {
        public SingleResourceDocument<T> Payload => string.IsNullOrEmpty(Body) ? null : Body.FromJson<SingleResourceDocument<T>>();
    }

    public class CollectionResponse<T> : Response
    {
        public CollectionResourceDocument<T> Payload { get; set; }

        internal static CollectionResponse<T> From(Response response)
        {
            var ok = response.Status >= 200 && response.Status < 300 && !string.IsNullOrEmpty(response.Body);
            return new CollectionResponse<T> { Status = response.Status, Body = response.Body, Payload = ok ? response.Body.FromJson<CollectionResourceDocument<T>>() : null };
        }
    }

    [DataContract]
    public class Resource<T>
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "attributes")]
        public T Attributes { get; set; }

        [DataMember(Name = "relationships")]
        public Dictionary<string, Dictionary<string, Relationship>> Relationships { get; set; }

        public void AddRelationship(string name, Relationship relationship)
        {
            Relationships = Relationships ?? new Dictionary<string, Dictionary<string, Relationship>>();
            Relationships[name] = new Dictionary<string, Relationship> { { "data", relationship } };
        }
    }

    [DataContract]
    public class Relationship
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }
    }

    [DataContract]
    public class SingleResourceDocument<T>
    {
        [DataMember(Name = "data")]
        public Resource<T> Data { get; set; }
    }

    [DataContract]
    public class CollectionResourceDocument<T>
    {
        [DataMember(Name = "data")]
        public List<Resource<T>> Data { get; set; }
    }
}

namespace Dalrotia.Acp.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The JSON:API type of a resource class: the name of its [DataContract].
        /// </summary>
        public static string GetAcpTypeName(this Type type)
        {
            var contract = (DataContractAttribute)Attribute.GetCustomAttribute(type, typeof(DataContractAttribute));
            return contract?.Name ?? type.Name;
        }
    }
}
