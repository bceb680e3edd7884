// One source for Dalrotia.Common.Core, Core and the service host (see AuthenticodeVerificationResult.cs).
#if COMMON_CORE
namespace Dalrotia.Common.Core.CertificateTools
#elif SERVICEHOST
namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
#else
namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
#endif
{
    /// <summary>
    /// The outcome of a signature check; only Success lets a file pass.
    /// </summary>
    internal enum AuthenticodeError
    {
        Success = 0,
        ErrorCannotReadExecutablePath,
        ErrorCannotLoadWinTrust,
        ErrorNotValidSignature,
        ErrorEmptySignature,
        ErrorUnknownSignature,
        ErrorNotTrustworthySignature
    }
}
