/*
 * Matches the Win32 EnumResourceNames callback: return true to keep enumerating or false to stop;
 * lpszName may hold an integer ID.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true, CharSet = CharSet.Unicode)]
    [SuppressUnmanagedCodeSecurity]
    internal delegate bool ENUMRESNAMEPROC(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);
}
