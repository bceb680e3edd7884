using System;
using System.Diagnostics;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Dalrotia.Common.Core.CertificateTools;
using NLog;

namespace Dalrotia.SoftwareUpdater.ServiceMessageInspector
{
    /// <summary>
    /// Guards the main pipe on both ends: every message carries the id of the process that sends
    /// it, and a message is taken only when that process is signed by Dalrotia. Both ends must use
    /// it, as a message without the id is refused.
    /// </summary>
    public class WcfMessageEndpointBehavior : IEndpointBehavior, IDispatchMessageInspector, IClientMessageInspector
    {
        private const string HeaderName = "SenderProcessId";
        private const string HeaderNamespace = "urn:dalrotia:softwareupdater";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            VerifySender(request);
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            AddSender(reply);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            AddSender(request);
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            VerifySender(reply);
        }

        private static void AddSender(Message message)
        {
            // One-way operations have no reply.
            message?.Headers.Add(MessageHeader.CreateHeader(HeaderName, HeaderNamespace, Process.GetCurrentProcess().Id));
        }

        /// <summary>
        /// Throws when the message names no sender or a sender whose executable is not signed by
        /// Dalrotia; the call then fails on this end.
        /// </summary>
        private static void VerifySender(Message message)
        {
            if (message == null)
            {
                return;
            }

            var index = message.Headers.FindHeader(HeaderName, HeaderNamespace);
            if (index < 0)
            {
                throw new SecurityException("Message without sender refused.");
            }

            var processId = message.Headers.GetHeader<int>(index);
            AuthenticodeVerificationResult result;
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    result = new AuthenticodeVerifier().VerifyDalrotiaSignature(process);
                }
            }
            catch (ArgumentException ex)
            {
                throw new SecurityException("Message from a process that is gone refused.", ex);
            }

            if (!result.IsSuccessful)
            {
                Logger.Error("Message from process {0} refused: {1}", processId, result.Error);
                throw new SecurityException($"Message from process {processId} refused: {result.Error}");
            }
        }
    }
}
