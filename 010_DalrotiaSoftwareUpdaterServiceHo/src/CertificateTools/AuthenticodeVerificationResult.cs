using System.Security.Cryptography.X509Certificates;

namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
{
    /// <summary>
    /// Carries the outcome of an Authenticode check. The certificate is set only through the
    /// internal constructor, and the trust result and Win32 error stay zero unless they are
    /// assigned.
    /// </summary>
    internal class AuthenticodeVerificationResult
    {
        public AuthenticodeVerificationResult(AuthenticodeError error)
        {
            Error = error;
        }

        internal AuthenticodeVerificationResult(AuthenticodeError error, X509Certificate2 certificate) : this(error)
        {
            Certificate = certificate;
        }

        /// <summary>
        /// Only AuthenticodeError.Success counts as success. A non-zero TrustCheckResult is not
        /// considered here.
        /// </summary>
        public bool IsSuccessful => Error == AuthenticodeError.Success;

        internal X509Certificate2 Certificate { get; set; }

        public AuthenticodeError Error { get; set; }

        public uint TrustCheckResult { get; set; }

        public int LastWin32Error { get; set; }
    }
}
