using System;
using System.Runtime.InteropServices;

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
    /// wintrust!WinVerifyTrust, reached through a function pointer loaded at run time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    internal delegate uint WinVerifyTrustDelegate(IntPtr hwnd, ref Guid action, IntPtr data);

    internal static class WinVerifyTrustNativeMethods
    {
        private static Guid genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_REVOCATION_CHECK_NONE = 0x10;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Checks the Authenticode signature of a file. With preventOnlineCheck only cached
        /// revocation data is used, so the check works offline.
        /// </summary>
        public static uint WinVerifyTrust(string file, WinVerifyTrustDelegate winVerifyTrust, out int lastWin32Error, bool preventOnlineCheck)
        {
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = file };
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            var pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwProvFlags = preventOnlineCheck ? WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE : 0
                };
                Marshal.StructureToPtr(data, pData, false);
                var result = winVerifyTrust(IntPtr.Zero, ref genericVerifyV2, pData);
                lastWin32Error = Marshal.GetLastWin32Error();
                return result;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
                Marshal.FreeHGlobal(pData);
            }
        }
    }
}
