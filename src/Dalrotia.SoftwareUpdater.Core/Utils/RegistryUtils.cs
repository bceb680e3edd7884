using System;
using System.Collections.Generic;
using System.IO;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Microsoft.Win32;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Returns true when the value is absent afterwards, including when it never existed; false
        /// for a null key or when deletion throws.
        /// </summary>
        public static bool DeleteRegistryValue(RegistryKey key, string valueName)
        {
            if (key == null)
            {
                return false;
            }

            try
            {
                if (key.GetValue(valueName) != null)
                {
                    key.DeleteValue(valueName);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the folder of an executable registered under App Paths, or an empty string;
        /// executableName is given without ".exe".
        /// </summary>
        public static string GetInstalledExeLocationFromRegistry(string executableName)
        {
            var exeLoc = string.Empty;
            RegistryKey exeRegKey = null;

            try
            {
                // A missing key gives null instead of throwing.
                exeRegKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + executableName + ".exe");
            }
            catch (Exception)
            {
                //no exception handling needed
            }

            if (exeRegKey != null)
            {
                // The key's default value holds the full path of the executable.
                exeLoc = exeRegKey.GetValue(string.Empty)?.ToString();
                exeRegKey.Close();
            }

            if (string.IsNullOrEmpty(exeLoc))
            {
                // The "path" value holds a folder; the file name is joined to it, e.g.
                // "C:\Tools" and "app.exe" give "C:\Tools\app.exe", and the step below returns
                // "C:\Tools".
                exeLoc = GetValueFromRegistry<string>($@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\{executableName}.exe", "path", string.Empty);

                if (!exeLoc.IsEmpty())
                {
                    exeLoc = Path.Combine(exeLoc, $"{executableName}.exe");
                }
            }

            if (!exeLoc.IsEmpty())
            {
                // Both sources are reduced to their directory part.
                exeLoc = Path.GetDirectoryName(exeLoc);
            }

            return exeLoc;
        }

        /// <summary>
        /// Lists App Paths entries from the process's own view and, in a 64-bit process, also from
        /// WOW6432Node; the same program can appear in both.
        /// </summary>
        public static IList<RegistryAppInfo> GetListOfRegistryAppInfo()
        {
            var list = new List<RegistryAppInfo>();

            // A 32-bit process sees only the redirected 32-bit view, so it reads it once.
            bool x64 = Environment.Is64BitProcess;

            GetListOfRegistryAppInfo(list, x64, false);

            if (x64)
            {
                //If OS is 64 bit - Get 32bit registry keys under their 64 bit registry key directory.
                GetListOfRegistryAppInfo(list, false, true);
            }

            return list;
        }
        /// <summary>
        /// Registry.GetValue returns null when the key itself is missing and defaultValue only when
        /// the value is missing; the cast throws if the stored type is not T.
        /// </summary>
        public static T GetValueFromRegistry<T>(string registryKeyPath, string valueName, T defaultValue = default(T))
        {
            return (T)Registry.GetValue(registryKeyPath, valueName, defaultValue);
        }

        /// <summary>
        /// x64 only tags the entries; x32Inx64Key chooses the WOW6432Node path.
        /// </summary>
        private static void GetListOfRegistryAppInfo(ICollection<RegistryAppInfo> list, bool x64, bool x32Inx64Key)
        {
            try
            {
                var registryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths";

                if (x32Inx64Key)
                {
                    registryKeyPath = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths";
                }

                var regkey = Registry.LocalMachine.OpenSubKey(registryKeyPath);

                if (regkey != null)
                {
                    var subkeys = regkey.GetSubKeyNames();

                    // ReSharper disable once ForCanBeConvertedToForeach
                    for (var i = 0; i < subkeys.Length; i++)
                    {
                        var key = regkey.OpenSubKey(subkeys[i]);

                        if (key != null)
                        {
                            // Entries without a string default value, the executable path, are
                            // skipped.
                            var filePath = key.GetValue(null) as string ?? string.Empty;
                            var path = key.GetValue("Path") as string ?? string.Empty;

                            if (!string.IsNullOrWhiteSpace(filePath))
                            {
                                if (string.IsNullOrWhiteSpace(path))
                                {
                                    // With no "Path" value the folder is taken from the executable
                                    // path.
                                    path = Path.GetDirectoryName(filePath);
                                }

                                if (!string.IsNullOrWhiteSpace(path))
                                {
                                    // Values are stored in lower case and the folder loses its
                                    // leading and trailing backslashes, so comparisons ignore
                                    // case.
                                    var registryAppInfo = new RegistryAppInfo
                                    {
                                        Path = path.ToLower().Trim('\\'),
                                        FilePath = filePath.ToLower(),
                                        Filename = Path.GetFileName(filePath)?.ToLower(),
                                        X64 = x64
                                    };

                                    list.Add(registryAppInfo);
                                }
                            }

                            key.Close();
                        }
                    }

                    regkey.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
