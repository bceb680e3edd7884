/*
 * Finds the product's install date in one of two independent ways, each giving null rather than
 * throwing. One reads the creation time of an install-info file. The other reads the InstallDate
 * value of the first uninstall registry entry whose display name matches, and either way
 * exceptions are logged at Error level and turned into null.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public static class InstallDateUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static DateTime? GetInstallDateFromFile(string filepath)
        {
            DateTime? installdate;
            try
            {
                // Only a null argument falls back to ProductInfo.FullInstallInfoPath; an empty
                // string fails File.Exists and yields null.
                var fullPath = filepath ?? ProductInfo.FullInstallInfoPath;
                if (!File.Exists(fullPath))
                {
                    installdate = null;
                }
                else
                {
                    var info = new FileInfo(fullPath);
                    // CreationTime is in local time and reflects when this file was created, not
                    // when it was last written.
                    installdate = info.CreationTime;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                installdate = null;
            }

            return installdate;
        }

        /// <summary>
        /// Looks for the uninstall entry whose DisplayName contains "Dalrotia Software Updater",
        /// with any whitespace character between the words.
        /// </summary>
        public static DateTime? GetInstallDateFromRegistry()
        {
            DateTime? installdate = null;
            try
            {
                const string Uninstallsubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey localmachineregistryView;

                // RegistryView.Default follows the process bitness, so a 32-bit process on 64-bit
                // Windows reads the redirected 32-bit uninstall list.
                using (var localmachineregistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (localmachineregistryView = localmachineregistry.OpenSubKey(Uninstallsubkey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
                    {
                        // OpenSubKey returns null when the key is absent; returning inside the
                        // using blocks still disposes both keys.
                        if (localmachineregistryView == null)
                        {
                            return null;
                        }

                        var uninstallkeys = localmachineregistryView.GetSubKeyNames();

                        foreach (var uninstallkeyname in uninstallkeys)
                        {
                            using (var subkey = localmachineregistryView.OpenSubKey(uninstallkeyname))
                            {
                                if (subkey == null)
                                {
                                    continue;
                                }

                                var displayname = subkey.GetValue("DisplayName");

                                // The pattern is unanchored and case-sensitive, so a name with
                                // extra text around the three words matches, while a lower-case
                                // one does not.
                                if (displayname == null || !Regex.IsMatch(displayname.ToString(), @"Dalrotia\sSoftware\sUpdater"))
                                {
                                    continue;
                                }

                                var dateValue = subkey.GetValue("InstallDate");
                                if (dateValue != null)
                                {
                                    var date = dateValue.ToString();
                                    // The value must be exactly eight digits for year, month and
                                    // day; anything else throws FormatException, which the catch
                                    // turns into null.
                                    installdate = DateTime.ParseExact(date, "yyyyMMdd", null);
                                }

                                // The search ends at the first matching entry even when it has no
                                // InstallDate, so that case returns null.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                installdate = null;
            }

            return installdate;
        }
    }
}
