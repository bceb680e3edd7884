/*
 * Declares an internal interface with no members, so implementing it requires nothing.
 */
namespace Dalrotia.Common.Core.CertificateTools
{
    internal interface IAuthenticodeVerifier
    {
    }
}
