/*
 * Starts an executable either as the current user or, when constructed with impersonate set, in
 * the active console session under that session user's token. The constructor duplicates the
 * session token into a primary token kept in userToken. CreateProcessAsUser builds that user's
 * environment, launches the program on the interactive desktop and releases what it opened.
 * Dispose closes the kept token, after which launches fall back to Process.Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Dalrotia.SoftwareUpdater.Core.Impersonation
{
    /// <summary>
    /// Starts programs in the logged-on user's session: from the service (impersonate) with the
    /// console user's token, otherwise as the current user.
    /// </summary>
    public class DalrotiaUserImpersonation : IDisposable
    {
        /// <summary>
        /// Zero means no impersonation, whether impersonate was false or Dispose has run;
        /// CreateProcessAsUser then takes the Process.Start path.
        /// </summary>
        private IntPtr userToken = IntPtr.Zero;

        public DalrotiaUserImpersonation(bool impersonate)
        {
            if (!impersonate)
            {
                return;
            }

            IntPtr sessionToken;
            // This fails, for example, when no user is logged on at the console; Win32Exception
            // then picks up the last error kept by SetLastError.
            if (!NativeMethods.WTSQueryUserToken(NativeMethods.WTSGetActiveConsoleSessionId(), out sessionToken))
            {
                throw new Win32Exception();
            }

            // The arguments 2 and 1 are SecurityImpersonation and TokenPrimary. The finally closes
            // the session token whether or not duplication succeeds, since only the duplicate is
            // kept.
            try
            {
                // A primary token is needed to create a process.
                if (!NativeMethods.DuplicateTokenEx(sessionToken, NativeMethods.MAXIMUM_ALLOWED, IntPtr.Zero, 2, 1, out userToken))
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                NativeMethods.CloseHandle(sessionToken);
            }
        }

        public void CreateProcessAsUser(string exeName, string workingDir)
        {
            var path = Path.Combine(workingDir, exeName);
            if (userToken == IntPtr.Zero)
            {
                // Without a token the program runs as the current user. The returned Process is
                // disposed at once because nothing waits on it.
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = workingDir, UseShellExecute = false })?.Dispose();
                return;
            }

            IntPtr environment;
            // The block holds the target user's variables; false keeps the calling process's
            // environment out of it.
            if (!NativeMethods.CreateEnvironmentBlock(out environment, userToken, false))
            {
                throw new Win32Exception();
            }

            try
            {
                // The desktop name puts the window on the interactive desktop, and cb must hold
                // the structure size.
                var startupInfo = new NativeMethods.STARTUPINFO { cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFO)), lpDesktop = @"winsta0\default" };
                NativeMethods.PROCESS_INFORMATION processInfo;
                // CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock produces a
                // Unicode block.
                if (!NativeMethods.CreateProcessAsUser(userToken, path, null, IntPtr.Zero, IntPtr.Zero, false,
                        NativeMethods.CREATE_UNICODE_ENVIRONMENT, environment, workingDir, ref startupInfo, out processInfo))
                {
                    throw new Win32Exception();
                }

                NativeMethods.CloseHandle(processInfo.hThread);
                NativeMethods.CloseHandle(processInfo.hProcess);
            }
            finally
            {
                NativeMethods.DestroyEnvironmentBlock(environment);
            }
        }

        public void Dispose()
        {
            if (userToken != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(userToken);
                userToken = IntPtr.Zero;
            }
        }

        private static class NativeMethods
        {
            public const uint MAXIMUM_ALLOWED = 0x02000000;
            public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct STARTUPINFO
            {
                public int cb;
                public string lpReserved, lpDesktop, lpTitle;
                public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct PROCESS_INFORMATION
            {
                public IntPtr hProcess, hThread;
                public int dwProcessId, dwThreadId;
            }

            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
                bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool DestroyEnvironmentBlock(IntPtr environment);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr handle);
        }
    }
}
