// Stand-in for the maker's ACP library (Dalrotia.Acp): resource repositories and the provider that serves one over the broker.
using System;
using System.Collections.Generic;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using NLog;
using ServiceStack;

namespace Dalrotia.Acp
{
    public class CreatedEventArgs<T> : EventArgs
    {
        public CreatedEventArgs(T createdResource, string resourceId, string resourceType)
        {
            CreatedResource = createdResource;
            ResourceId = resourceId;
            ResourceType = resourceType;
        }

        public T CreatedResource { get; }

        public string ResourceId { get; }

        public string ResourceType { get; }
    }

    public class UpdatedEventArgs<T> : EventArgs
    {
        public UpdatedEventArgs(T updatedResource, string resourceId, string resourceType)
        {
            UpdatedResource = updatedResource;
            ResourceId = resourceId;
            ResourceType = resourceType;
        }

        public T UpdatedResource { get; }

        public string ResourceId { get; }

        public string ResourceType { get; }
    }

    public class DeletedEventArgs : EventArgs
    {
        public DeletedEventArgs(string resourceId, string resourceType)
        {
            ResourceId = resourceId;
            ResourceType = resourceType;
        }

        public string ResourceId { get; }

        public string ResourceType { get; }
    }

    public interface IResourceRepository<T> where T : class
    {
        event EventHandler<CreatedEventArgs<T>> Created;

        event EventHandler<UpdatedEventArgs<T>> Updated;

        event EventHandler<DeletedEventArgs> Deleted;

        Resource<T> Create(Resource<T> resource);

        Resource<T> Read(string id);

        List<Resource<T>> ReadAll(string filter);

        Resource<T> Update(string id, Resource<T> resource);

        void Delete(string id);

        void DeleteAll(string filter);
    }

    /// <summary>
    /// Every operation a repository does not override is refused (405).
    /// </summary>
    public abstract class BaseResourceRepository<T> : IResourceRepository<T> where T : class
    {
        public event EventHandler<CreatedEventArgs<T>> Created;

        public event EventHandler<UpdatedEventArgs<T>> Updated;

        public event EventHandler<DeletedEventArgs> Deleted;

        public virtual Resource<T> Create(Resource<T> resource) => throw new NotSupportedException();

        public virtual Resource<T> Read(string id) => throw new NotSupportedException();

        public virtual List<Resource<T>> ReadAll(string filter) => throw new NotSupportedException();

        public virtual Resource<T> Update(string id, Resource<T> resource) => throw new NotSupportedException();

        public virtual void Delete(string id) => throw new NotSupportedException();

        public virtual void DeleteAll(string filter) => throw new NotSupportedException();

        protected void OnCreated(CreatedEventArgs<T> args) => Created?.Invoke(this, args);

        protected void OnUpdated(UpdatedEventArgs<T> args) => Updated?.Invoke(this, args);

        protected void OnDeleted(DeletedEventArgs args) => Deleted?.Invoke(this, args);
    }

    /// <summary>
    /// Serves a repository at a location: GET reads (all, or "/id"), POST creates, PUT "/id" updates,
    /// DELETE removes (all, or "/id"); the query after '?' is handed on as the filter.
    /// </summary>
    public class ResourceProvider<T> where T : class
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IResourceRepository<T> repository;

        public ResourceProvider(IResourceRepository<T> repository, ResourceLocation resourceLocation, IAcpMessageBroker messageBroker)
        {
            this.repository = repository;
            ResourceLocation = resourceLocation;
        }

        public ResourceLocation ResourceLocation { get; }

        public void HandleMessage(Request request)
        {
            var rest = request.Path.Substring(ResourceLocation.Path.Length);
            var query = rest.IndexOf('?');
            var filter = query < 0 ? string.Empty : rest.Substring(query + 1);
            var id = (query < 0 ? rest : rest.Substring(0, query)).Trim('/');
            var response = new Response { Status = 200 };
            try
            {
                switch (request.Verb + (id.Length == 0 ? string.Empty : "/id"))
                {
                    case "GET":
                        response.Body = new CollectionResourceDocument<T> { Data = repository.ReadAll(filter) }.ToJson();
                        break;
                    case "GET/id":
                        response.Body = Single(repository.Read(id));
                        response.Status = response.Body == null ? 404 : 200;
                        break;
                    case "POST":
                        response.Body = Single(repository.Create(request.As<T>().Payload?.Data));
                        response.Status = 201;
                        break;
                    case "PUT/id":
                        response.Body = Single(repository.Update(id, request.As<T>().Payload?.Data));
                        break;
                    case "DELETE":
                        repository.DeleteAll(filter);
                        response.Status = 204;
                        break;
                    case "DELETE/id":
                        repository.Delete(id);
                        response.Status = 204;
                        break;
                    default:
                        response.Status = 405;
                        break;
                }
            }
            catch (NotSupportedException)
            {
                response = new Response { Status = 405 };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{request.Verb} {request.Path} failed");
                response = new Response { Status = 500 };
            }
            request.ReplyTo?.Invoke(response);
        }

        private static string Single(Resource<T> resource)
        {
            return resource == null ? null : new SingleResourceDocument<T> { Data = resource }.ToJson();
        }
    }
}
