using System.Collections.Generic;
using System.Diagnostics;

namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
{
    internal interface IAuthenticodeVerifier
    {
        AuthenticodeVerificationResult VerifySignature(string file, IEnumerable<string> validCommonNames);

        AuthenticodeVerificationResult VerifySignature(Process process, IEnumerable<string> validCommonNames);
    }
}
