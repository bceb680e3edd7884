/*
 * Checks that the WCF message inspector throws SecurityException for a request and for a reply
 * when the message is built with only a SOAP version and an action, with nothing that identifies
 * its sender.
 */
using System.Security;
using System.ServiceModel.Channels;
using Xunit;

namespace Dalrotia.SoftwareUpdater.ServiceMessageInspector.Tests
{
    public class MessageInspectorTests
    {
        [Fact]
        public void MessageWithoutItsSenderIsRefusedOnBothEnds()
        {
            var inspector = new WcfMessageEndpointBehavior();
            var request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:request");
            var reply = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:reply");

            Assert.Throws<SecurityException>(() => inspector.AfterReceiveRequest(ref request, null, null));
            Assert.Throws<SecurityException>(() => inspector.AfterReceiveReply(ref reply, null));
        }
    }
}
