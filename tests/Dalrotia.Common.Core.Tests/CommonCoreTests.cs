/*
 * Checks two shared helpers against the machine the tests run on. The signature verifier runs
 * under an unsigned build, and the internet connection monitor runs through one manual refresh.
 */
using System.IO;
using System.Net.NetworkInformation;
using Dalrotia.Common.Core.CertificateTools;
using Dalrotia.Common.Core.Networking;
using Xunit;

namespace Dalrotia.Common.Core.Tests
{
    public class CommonCoreTests
    {
        [Fact]
        public void UnsignedBuildAcceptsAnyFile()
        {
            var verifier = new AuthenticodeVerifier();
            // GetTempFileName creates an empty file, so both verification calls receive a file
            // that carries no signature at all.
            var file = Path.GetTempFileName();

            Assert.False(verifier.IsExecutingAssemblySigned());
            Assert.True(verifier.VerifyDalrotiaSignature(file).IsSuccessful);
            Assert.True(verifier.VerifySignature(file, verifier.GetValidPublicKeys()).IsSuccessful);
        }

        [Fact]
        public void ConnectionMonitorFollowsTheNetworkState()
        {
            var monitor = new InternetConnectionMonitor();
            var raised = false;
            monitor.StatusChanged += (s, e) => raised = true;

            var expected = NetworkInterface.GetIsNetworkAvailable() ? InternetConnectionStatus.Connected : InternetConnectionStatus.Disconnected;
            // After this refresh, LastKnownStatus must match the platform's own availability
            // check, and no StatusChanged handler may run.
            monitor.Refresh();

            Assert.Equal(expected, monitor.LastKnownStatus);
            Assert.False(raised);
        }
    }
}
