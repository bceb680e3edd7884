/*
 * Splits one command-line string with the Windows shell function CommandLineToArgvW, so quoting
 * follows Windows rules. The first token becomes Command and the rest become Parameters. The
 * two-string constructor joins its parts with one space and parses the result the same way.
 * ParameterString rejoins Parameters with plain spaces and adds no quotes, so a parameter that
 * held a space splits in two if it is parsed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dalrotia.SoftwareUpdater.Core
{
    /// <summary>
    /// Class representing a console command line string.
    /// </summary>
    public class CommandLine
    {
        public CommandLine(string commandLineString)
        {
            string[] cmd = CommandLineToArgs(commandLineString);
            // An empty or null string, or a failed native call, yields no tokens, which leaves
            // Command as string.Empty and Parameters empty.
            Command = cmd.Length > 0 ? cmd[0] : string.Empty;
            // For setup.exe /q "C:\My Dir", Command is setup.exe and Parameters holds /q and C:\My
            // Dir, with the quotes removed.
            Parameters = cmd.Skip(1).Take(cmd.Length - 1).ToList();
        }

        public CommandLine(string command, string parameters) : this(command + " " + parameters)
        {
        }

        public string Command { get; private set; }

        public List<string> Parameters { get; private set; }
        public string ParameterString
        {
            get { return string.Join(" ", Parameters); }
        }

        private static class NativeMethods
        {
            [DllImport("shell32.dll", SetLastError = true)]
            public static extern
                IntPtr CommandLineToArgvW(
                [MarshalAs(UnmanagedType.LPWStr)]
                string lpCmdLine,
                out int pNumArgs);
        }

        /// <summary>
        /// Returns command-line arguments exactly as Main would receive them.
        /// If commandLine is null or an empty string, a new String[0] is returned.
        /// </summary>
        private static string[] CommandLineToArgs(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
                return new string[0];

            int argCount = 0;
            IntPtr pointerToResult = NativeMethods.CommandLineToArgvW(commandLine, out argCount);
            if (pointerToResult == IntPtr.Zero)
                return new string[0];

            try
            {
                string[] args = new string[argCount];
                for (int i = 0; i < args.Length; i++)
                {
                    // The native result is an array of string pointers, so entry i sits i *
                    // IntPtr.Size bytes in: offset 16 for i = 2 in a 64-bit process.
                    var ptr = Marshal.ReadIntPtr(pointerToResult, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(ptr);
                }
                return args;
            }
            finally
            {
                Marshal.FreeHGlobal(pointerToResult);
            }
        }
    }
}
