using System.Collections.Generic;
using System.Diagnostics;

namespace Dalrotia.Common.Core.CertificateTools
{
    internal interface IAuthenticodeVerifier
    {
        IEnumerable<string> GetValidPublicKeys();

        string GetDalrotiaCertificateCommonName();

        AuthenticodeVerificationResult VerifyDalrotiaSignature(string file);

        AuthenticodeVerificationResult VerifyDalrotiaSignature(Process process);

        AuthenticodeVerificationResult VerifySignature(string file, IEnumerable<string> validPublicKeys);

        AuthenticodeVerificationResult VerifySignature(string file, IEnumerable<string> validPublicKeys, string validDalrotiaCertificateCommonName);

        bool IsExecutingAssemblySigned();
    }
}
