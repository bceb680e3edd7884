// Stand-in for the maker's ACP library (Dalrotia.Acp): an in-process message broker between resources and requesters.
using System;
using System.Collections.Generic;
using System.Threading;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using NLog;

namespace Dalrotia.Acp
{
    public delegate void ResponseHandler(Response response);

    public delegate void CollectionResponseHandler<T>(CollectionResponse<T> response);

    public delegate void RequestHandler<T>(Request<T> request);

    public interface IAcpMessageBroker
    {
        void DispatchRequest(Request request, ResponseHandler handler);

        void DispatchRequest<T>(Request request, CollectionResponseHandler<T> handler);
    }

    /// <summary>
    /// Holds a request for which no resource is registered.
    /// </summary>
    public interface IResourceNotFoundBehaviour
    {
        void HandleRequest(Request request);
    }

    public class ResourceLocation
    {
        public string Host { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// True for the location itself, one of its items ("/path/id") and a query on it ("/path?filter").
        /// </summary>
        public bool Matches(Request request)
        {
            return request.Host == Host && request.Path != null && (request.Path == Path
                || request.Path.StartsWith(Path + "/", StringComparison.Ordinal) || request.Path.StartsWith(Path + "?", StringComparison.Ordinal));
        }

        public override string ToString() => $"acp://{Host}{Path}";
    }

    /// <summary>
    /// Requests for this host go to the registered resources, requests for other hosts to the named-pipe
    /// connection to that host; without one they get no answer. Resources and answers run on pool threads.
    /// </summary>
    public class AcpMessageBroker : IAcpMessageBroker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Dictionary<string, KeyValuePair<ResourceLocation, Action<Request>>> resources = new Dictionary<string, KeyValuePair<ResourceLocation, Action<Request>>>();
        private readonly Dictionary<string, Action<Request>> remoteHosts = new Dictionary<string, Action<Request>>();

        public AcpMessageBroker(string hostName)
        {
            HostName = hostName;
        }

        internal event Action<ResourceLocation> ResourceRegistered;

        public string HostName { get; }

        /// <summary>
        /// Null answers requests for unregistered resources with 404.
        /// </summary>
        public IResourceNotFoundBehaviour ResourceNotFoundBehaviour { get; set; }

        public string RegisterResource<T>(ResourceLocation location, RequestHandler<T> handler) where T : class
        {
            var id = location.ToString();
            lock (resources)
            {
                resources[id] = new KeyValuePair<ResourceLocation, Action<Request>>(location, r => handler(r.As<T>()));
            }
            Logger.Info($"Resource registered: {id}");
            ResourceRegistered?.Invoke(location);
            return id;
        }

        public void DispatchRequest(Request request, ResponseHandler handler)
        {
            request.ReplyTo = r => ThreadPool.QueueUserWorkItem(_ => Run(() => handler(r), request));
            Deliver(request);
        }

        public void DispatchRequest<T>(Request request, CollectionResponseHandler<T> handler)
        {
            request.ReplyTo = r => ThreadPool.QueueUserWorkItem(_ => Run(() => handler(CollectionResponse<T>.From(r)), request));
            Deliver(request);
        }

        internal void Deliver(Request request)
        {
            Action<Request> target = null;
            if (request.Host != HostName)
            {
                lock (remoteHosts)
                {
                    remoteHosts.TryGetValue(request.Host ?? string.Empty, out target);
                }
                if (target == null)
                {
                    Logger.Warn($"No connection to host '{request.Host}': {request.Verb} {request.Path} gets no answer");
                    return;
                }
            }
            else
            {
                lock (resources)
                {
                    foreach (var resource in resources.Values)
                    {
                        if (resource.Key.Matches(request))
                        {
                            target = resource.Value;
                        }
                    }
                    if (target == null && ResourceNotFoundBehaviour != null)
                    {
                        ResourceNotFoundBehaviour.HandleRequest(request);
                        return;
                    }
                }
                if (target == null)
                {
                    request.ReplyTo(new Response { Status = 404 });
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(_ => Run(() => target(request), request));
        }

        internal void SetRemoteHost(string host, Action<Request> send)
        {
            lock (remoteHosts)
            {
                if (send == null)
                {
                    remoteHosts.Remove(host);
                }
                else
                {
                    remoteHosts[host] = send;
                }
            }
        }

        private static void Run(Action action, Request request)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Handling {request.Verb} acp://{request.Host}{request.Path} failed");
            }
        }
    }

    /// <summary>
    /// Keeps requests for unregistered resources and delivers them when their resource registers.
    /// </summary>
    public class QueueUnhandledRequestsBehaviour : IResourceNotFoundBehaviour
    {
        private readonly List<Request> queue = new List<Request>();

        public QueueUnhandledRequestsBehaviour(AcpMessageBroker broker)
        {
            broker.ResourceRegistered += location =>
            {
                List<Request> ready;
                lock (queue)
                {
                    ready = queue.FindAll(location.Matches);
                    queue.RemoveAll(location.Matches);
                }
                ready.ForEach(broker.Deliver);
            };
        }

        public void HandleRequest(Request request)
        {
            lock (queue)
            {
                queue.Add(request);
            }
        }
    }
}
