/*
 * Accepted signer common names, compared against a certificate's simple name.
 */
namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
{
    public static class KnownCommonNames
    {
        /// <summary>
        /// Matching is exact string equality, so each legal-name variant must appear in full.
        /// </summary>
        public static readonly string[] Dalrotia = { "Dalrotia Operations GmbH & Co. KG", "Dalrotia Operations GmbH" };

        public static readonly string[] Microsoft = { "Microsoft Corporation"};
    }
}
