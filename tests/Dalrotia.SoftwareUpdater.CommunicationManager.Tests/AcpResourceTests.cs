/*
 * Acts as a client of a message broker named "updater". The handler registers its resources on
 * that broker, and Get dispatches a GET request and blocks until the callback delivers the
 * collection. One test follows a quick action's verb, URI and payload back into a POST that fires
 * the registered action's callback. The other reads back an app status after an update.
 */
using System.Linq;
using System.Threading;
using Dalrotia.Acp;
using Dalrotia.Acp.Messages;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.Acp.Resources;
using Dalrotia.SoftwareUpdater.CommunicationManager.Acp;
using ServiceStack;
using Xunit;

namespace Dalrotia.SoftwareUpdater.CommunicationManager.Tests
{
    /// <summary>The launcher's side of the resources this service publishes on the broker.</summary>
    public class AcpResourceTests
    {
        private readonly AcpMessageBroker broker = new AcpMessageBroker("updater");
        private readonly AcpHandler acp;

        public AcpResourceTests()
        {
            acp = new AcpHandler { MessageBroker = broker };
            // Registration runs in the constructor, before any request in a test is dispatched.
            acp.RegisterConnectCommunication();
        }

        private CollectionResponse<T> Get<T>(string path)
        {
            CollectionResponse<T> response = null;
            var done = new ManualResetEventSlim();
            broker.DispatchRequest<T>(Request.Create("GET", broker.HostName, path), r => { response = r; done.Set(); });
            // If no response arrives within 5 seconds, the test fails here instead of reading a
            // null response.
            Assert.True(done.Wait(5000));
            return response;
        }

        [Fact]
        public void LauncherPostOfTheQuickActionPayloadRunsItsCallback()
        {
            string command = null;
            var done = new ManualResetEventSlim();
            acp.ActionHandler.Add(new ActionWrapper { Id = "1", Text = "Scan", Command = "scan", Action = c => { command = c; done.Set(); } });

            var quickAction = Get<QuickAction>("/quickactions").Payload.Data.Single().Attributes;
            Assert.Equal(("POST", "acp://updater/swu-actions"), (quickAction.ActionVerb, quickAction.ActionUri));
            // The payload is converted to JSON and back, into the single resource document a
            // client would POST.
            var resource = quickAction.ActionPayload.ToJson().FromJson<SingleResourceDocument<SwuAction>>().Data;
            // The empty callback is enough, because the action's own callback signals done.
            broker.DispatchRequest(Request.Create<SwuAction>("POST", broker.HostName, "/swu-actions", resource), r => { });

            Assert.True(done.Wait(5000));
            Assert.Equal("scan", command);
        }

        [Fact]
        public void AppStatusReadsBackAfterAnUpdate()
        {
            acp.AppStatusRepository.Update("Ready", "All up to date");

            var status = Get<AppStatus>("/app-statuses").Payload.Data.Single();
            // The single status has id "1" and type "app-status" and carries the text passed to
            // Update.
            Assert.Equal(("1", "app-status", "Ready", "All up to date"), (status.Id, status.Type, status.Attributes.Status, status.Attributes.DisplayText));
        }
    }
}
