// One source for Core and the service host, as Dalrotia.Common.Core's shared CertificateTools files.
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
