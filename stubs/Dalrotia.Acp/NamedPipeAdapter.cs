// Stand-in for the maker's ACP library (Dalrotia.Acp): carries a broker's requests to another host over its named pipe.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Dalrotia.Acp.Messages;
using NLog;
using ServiceStack;

namespace Dalrotia.Acp.Endpoints.NamedPipe
{
    public enum NamedPipeConnectionState
    {
        NotConnected,
        Connecting,
        Connected
    }

    public interface INamedPipeAdapter
    {
        NamedPipeConnectionState ConnectionState { get; }

        void Connect(string remoteHost, string serverPipeName);
    }

    public class NamedPipeAdapterFactory
    {
        private readonly IAcpMessageBroker messageBroker;

        public NamedPipeAdapterFactory(IAcpMessageBroker messageBroker)
        {
            this.messageBroker = messageBroker;
        }

        public INamedPipeAdapter Create() => new NamedPipeAdapter((AcpMessageBroker)messageBroker);
    }

    /// <summary>
    /// One JSON message a line each way: a request (Verb set) or the answer to the request with the same Id.
    /// Requests from the peer go to the broker's resources; when the pipe closes, pending requests stay unanswered.
    /// </summary>
    internal class NamedPipeAdapter : INamedPipeAdapter
    {
        private const int ConnectTimeoutMs = 2000;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly AcpMessageBroker broker;
        private readonly Dictionary<string, Request> pending = new Dictionary<string, Request>();
        private StreamWriter writer;

        public NamedPipeAdapter(AcpMessageBroker broker)
        {
            this.broker = broker;
        }

        public NamedPipeConnectionState ConnectionState { get; private set; }

        public void Connect(string remoteHost, string serverPipeName)
        {
            ConnectionState = NamedPipeConnectionState.Connecting;
            Task.Run(() =>
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", serverPipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        pipe.Connect(ConnectTimeoutMs);
                        var reader = new StreamReader(pipe);
                        writer = new StreamWriter(pipe) { AutoFlush = true };
                        broker.SetRemoteHost(remoteHost, Send);
                        ConnectionState = NamedPipeConnectionState.Connected;
                        Logger.Info($"Connected to pipe '{serverPipeName}' of host '{remoteHost}'");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Receive(line.FromJson<Message>());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Pipe '{serverPipeName}' of host '{remoteHost}': {ex.Message}");
                }
                broker.SetRemoteHost(remoteHost, null);
                ConnectionState = NamedPipeConnectionState.NotConnected;
            });
        }

        private void Send(Request request)
        {
            lock (pending)
            {
                pending[request.Id] = request;
            }
            Write(new Message { Id = request.Id, Verb = request.Verb, Host = request.Host, Path = request.Path, Body = request.Body });
        }

        private void Receive(Message message)
        {
            if (message.Verb != null)
            {
                var request = new Request { Id = message.Id, Verb = message.Verb, Host = message.Host, Path = message.Path, Body = message.Body };
                request.ReplyTo = r => Write(new Message { Id = message.Id, Status = r.Status, Body = r.Body });
                broker.Deliver(request);
                return;
            }
            Request answered;
            lock (pending)
            {
                if (pending.TryGetValue(message.Id, out answered))
                {
                    pending.Remove(message.Id);
                }
            }
            answered?.ReplyTo(new Response { Status = message.Status, Body = message.Body });
        }

        private void Write(Message message)
        {
            lock (writer)
            {
                writer.WriteLine(message.ToJson());
            }
        }

        private class Message
        {
            public string Id { get; set; }

            public string Verb { get; set; }

            public string Host { get; set; }

            public string Path { get; set; }

            public int Status { get; set; }

            public string Body { get; set; }
        }
    }
}
