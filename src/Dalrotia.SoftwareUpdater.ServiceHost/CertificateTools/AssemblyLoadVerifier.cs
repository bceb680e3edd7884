using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
{
    /// <summary>
    /// Checks the shipped files before any of them is loaded: each file is opened for reading and
    /// held so it cannot be replaced after the check, and its signer must be one of the trusted
    /// company names. Runs before NLog is loaded, so failures go to the Windows event log.
    /// </summary>
    internal class AssemblyLoadVerifier
    {
        private readonly AppDomain domain;
        private readonly string eventLogSourceName;
        private readonly string[] trustedCompanyNames;
        private readonly AuthenticodeVerifier verifier = new AuthenticodeVerifier(Assembly.GetExecutingAssembly().Location);
        private readonly List<FileStream> lockedFiles = new List<FileStream>();

        public AssemblyLoadVerifier(AppDomain domain, string eventLogSourceName, string[] trustedCompanyNames)
        {
            this.domain = domain;
            this.eventLogSourceName = eventLogSourceName;
            this.trustedCompanyNames = trustedCompanyNames;
        }

        /// <summary>
        /// False at the first file that fails the check. A listed file that is not deployed is not
        /// locked; the verifier decides on it like on any other (it passes while this assembly is
        /// unsigned). The locks are kept until the domain's process exits.
        /// </summary>
        public bool LockAndVerifyAssemblies(IEnumerable<string> absolutePaths)
        {
            domain.ProcessExit += (sender, e) => lockedFiles.ForEach(file => file.Dispose());

            foreach (var path in absolutePaths)
            {
                if (File.Exists(path))
                {
                    lockedFiles.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                }

                var result = verifier.VerifySignature(path, trustedCompanyNames);
                if (!result.IsSuccessful)
                {
                    EventLog.WriteEntry(eventLogSourceName, $"Signature check failed for {path}: {result.Error}", EventLogEntryType.Error);
                    return false;
                }
            }

            return true;
        }
    }
}
