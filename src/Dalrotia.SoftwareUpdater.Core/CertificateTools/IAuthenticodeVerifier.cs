// One source for Core and the service host, as 001's shared CertificateTools files.
#if SERVICEHOST
namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
#else
namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
#endif
{
    internal interface IAuthenticodeVerifier
    {
    }
}
