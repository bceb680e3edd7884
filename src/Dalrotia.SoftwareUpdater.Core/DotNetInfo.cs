/*
 * Finds the highest .NET Framework version recorded as installed by scanning the 32-bit registry
 * view under the NDP setup key. Each subkey whose name starts with "v" is checked for a Version
 * value and an Install flag. If that subkey has no Version of its own, its child subkeys are
 * checked instead. Entries whose Install is "1" are collected, sorted as text, and the last one is
 * returned.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalrotia.SoftwareUpdater.Core
{

    public class DotNetInfo
    {

        private const string DotNetRegPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

        public static string GetHighestVersionInstalled()
        {
            List<string> dotNetVersions = new List<string>();

            try
            {
                RegistryKey masterRegKey;

                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    masterRegKey = hklm.OpenSubKey(DotNetRegPath);
                    // A missing NDP key returns null; finding no installed versions, or an
                    // exception during the scan, returns an empty string instead.
                    if (masterRegKey == null)
                        return null;
                    var subKeyNames = masterRegKey.GetSubKeyNames();

                    foreach (var keyname in subKeyNames)
                    {
                        if (!keyname.StartsWith("v")) continue;

                        var subkey = masterRegKey.OpenSubKey(keyname);
                        if (subkey == null)
                            continue;

                        var dotnetVersion = (string)subkey.GetValue("Version", string.Empty);
                        // ToString lets an integer registry value of 1 match the string "1"; a
                        // missing value becomes the empty string and counts as not installed.
                        var install = subkey.GetValue("Install", string.Empty).ToString();

                        if (dotnetVersion != string.Empty)
                        {
                            if (install == "1")
                                dotNetVersions.Add(dotnetVersion);
                        }
                        else
                        {
                            // a subkey version may exist
                            foreach (var subKeyName in subkey.GetSubKeyNames())
                            {
                                RegistryKey subRegKey = subkey.OpenSubKey(subKeyName);
                                if (subRegKey == null)
                                    continue;

                                dotnetVersion = (string)subRegKey.GetValue("Version", string.Empty);
                                install = subRegKey.GetValue("Install", string.Empty).ToString();

                                if (dotnetVersion != string.Empty && install == "1")
                                    dotNetVersions.Add(dotnetVersion);
                                subRegKey.Close();
                            }
                        }
                        subkey.Close();
                    }
                    masterRegKey.Close();
                }

            }
            catch (System.Exception)
            {
                // ignored
            }

            // The sort compares strings, not version numbers. For example, "4.8.04084" sorts after
            // "4.0.30319" because '8' comes after '0' at the third character.
            dotNetVersions.Sort();

            return dotNetVersions.Count == 0 ? string.Empty : dotNetVersions[dotNetVersions.Count - 1];

        }

    }

}
