using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;


// One source for Core and the service host, as Dalrotia.Common.Core's shared CertificateTools files.
#if SERVICEHOST
namespace Dalrotia.SoftwareUpdater.ServiceHost.CertificateTools
#else
namespace Dalrotia.SoftwareUpdater.Core.CertificateTools
#endif
{
    internal class AuthenticodeVerifier : IAuthenticodeVerifier
    {
        private readonly string executingAssemblyLocation;
        private readonly WinVerifyTrustDelegate winVerifyTrustDelegate;
        private bool? executingAssemblySigned;
        private string executingAssemblyPublicKey;

        public AuthenticodeVerifier() : this(Assembly.GetExecutingAssembly().Location)
        {
        }

        public AuthenticodeVerifier(string executingAssemblyLocation)
        {
            this.executingAssemblyLocation = executingAssemblyLocation;
            winVerifyTrustDelegate = LoadVerifyTrustDelegate();
        }

        public AuthenticodeVerificationResult VerifySignature(string file, IEnumerable<string> validCommonNames)
        {
            if (!IsExecutingAssemblySigned())
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.Success);
            }

            return CheckTrustworthySignature(file, validCommonNames);
        }

        public AuthenticodeVerificationResult VerifySignature(Process process, IEnumerable<string> validCommonNames)
        {
            if (!TryGetExecutablePath(process, out string executablePath))
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.ErrorCannotReadExecutablePath);
            }

            return VerifySignature(executablePath, validCommonNames);
        }

        internal static X509Certificate GetCertificate(string file)
        {
            try
            {
                return X509Certificate.CreateFromCertFile(file);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        internal AuthenticodeVerificationResult CheckTrustworthySignature(string file, IEnumerable<string> validCommonNames)
        {
            if (winVerifyTrustDelegate == null)
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.ErrorCannotLoadWinTrust);
            }

            if (!IsSignatureValid(file, out uint trustCheckResult, out int lastWin32Error, true) &&
                !IsSignatureValid(file, out trustCheckResult, out lastWin32Error, false))
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.ErrorNotValidSignature)
                {
                    LastWin32Error = lastWin32Error,
                    TrustCheckResult = trustCheckResult,
                };
            }

            var certificate = GetCertificateFromFile(file);

            if (certificate == null)
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.ErrorEmptySignature);
            }

            if (!IsKnownCommonName(certificate, validCommonNames))
            {
                return new AuthenticodeVerificationResult(AuthenticodeError.ErrorUnknownSignature, certificate);
            }

            return new AuthenticodeVerificationResult(AuthenticodeError.Success);
        }

        private static bool TryGetExecutablePath(Process process, out string executablePath)
        {
            try
            {
                executablePath = GetExecutablePath(process);
                return true;
            }
            catch
            {
                executablePath = null;
                return false;
            }
        }

        private static string GetExecutablePath(Process process)
        {
            var capacity = 260;
            var sb = new StringBuilder();

            while (true)
            {
                sb.Capacity = capacity;

                try
                {
                    NativeMethods.QueryFullProcessImageName(process, 0, sb, ref capacity);
                    return sb.ToString(0, capacity);
                }
                catch (Win32Exception e) when (e.NativeErrorCode == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    capacity *= 2;
                }
            }
        }

        private static bool IsKnownCommonName(X509Certificate2 certificate, IEnumerable<string> validCommonNames)
        {
            var commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);

            if (validCommonNames == null)
            {
                return false;
            }

            return validCommonNames.Any(validCommonName => commonName == validCommonName);
        }

        private static X509Certificate2 GetCertificateFromFile(string file)
        {
            try
            {
                return new X509Certificate2(file);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private bool IsExecutingAssemblySigned()
        {
            if (!executingAssemblySigned.HasValue)
            {
                executingAssemblySigned = GetExecutingAssemblyCertificatePublicKey() != null;
            }

            return executingAssemblySigned.Value;
        }

        private bool IsSignatureValid(string file, out uint trustCheckResult, out int lastWin32Error, bool preventOnlineCheck)
        {
            trustCheckResult = WinVerifyTrustNativeMethods.WinVerifyTrust(file, winVerifyTrustDelegate, out lastWin32Error, preventOnlineCheck);
            return trustCheckResult == 0 || trustCheckResult == 0x800B0101u;
        }

        private WinVerifyTrustDelegate LoadVerifyTrustDelegate()
        {
            IntPtr wintrust, functionPointer;
            try
            {
                wintrust = NativeMethods.LoadLibraryEx(Path.Combine(Environment.SystemDirectory, "wintrust.dll"), IntPtr.Zero, 0);

                if (wintrust == IntPtr.Zero)
                {
                    return null;
                }

                functionPointer = NativeMethods.GetProcAddress(wintrust, "WinVerifyTrust");
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No loader to reach wintrust: the same as a wintrust that cannot be loaded.
                return null;
            }

            if (functionPointer == IntPtr.Zero)
            {
                return null;
            }

            return (WinVerifyTrustDelegate)Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(WinVerifyTrustDelegate));
        }

        private string GetExecutingAssemblyCertificatePublicKey()
        {
            if (executingAssemblyPublicKey == null)
            {
                var certificate = GetCertificate(executingAssemblyLocation);

                if (certificate == null)
                {
                    return null;
                }

                executingAssemblyPublicKey = certificate.GetPublicKeyString();
            }

            return executingAssemblyPublicKey;
        }

        private static class NativeMethods
        {
            public const int ERROR_INSUFFICIENT_BUFFER = 122;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] int dwFlags, [Out] StringBuilder lpExeName, ref int lpdwSize);

            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibraryEx([In] string lpFileName, IntPtr hReservedNull, uint dwFlags);

            [DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false, ExactSpelling = true, ThrowOnUnmappableChar = true, SetLastError = true)]
            public static extern IntPtr GetProcAddress([In] IntPtr hModule, [In][MarshalAs(UnmanagedType.LPStr)] string procName);

            public static void QueryFullProcessImageName(Process process, int flags, StringBuilder exeName, ref int size)
            {
                if (!QueryFullProcessImageName(process.Handle, flags, exeName, ref size))
                {
                    throw new Win32Exception();
                }
            }
        }
    }
}
