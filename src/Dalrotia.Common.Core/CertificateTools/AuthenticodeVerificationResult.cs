using System.Security.Cryptography.X509Certificates;

// One source for the three assemblies that check signatures: Dalrotia.Common.Core, Core and the
// service host each compile it into their own CertificateTools namespace.
#if COMMON_CORE
namespace Dalrotia.Common.Core.CertificateTools
#elif SERVICEHOST
namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
#else
namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
#endif
{
    internal class AuthenticodeVerificationResult
    {
        public AuthenticodeVerificationResult(AuthenticodeError error)
        {
            Error = error;
        }

        internal AuthenticodeVerificationResult(AuthenticodeError error, X509Certificate2 certificate)
            : this(error)
        {
            Certificate = certificate;
        }

        public bool IsSuccessful => Error == AuthenticodeError.Success;

        internal X509Certificate2 Certificate { get; set; }

        public AuthenticodeError Error { get; set; }

        public uint TrustCheckResult { get; set; }

        public int LastWin32Error { get; set; }
    }
}
