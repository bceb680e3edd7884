/*
 * Reads identity and telemetry settings from one fixed key under HKEY_LOCAL_MACHINE and keeps them
 * in static fields for the life of the process. GetMachineId and GetTrackingToken each read the
 * registry on their first call and reuse the stored result afterwards. isTrackingEnabled calls
 * GetMachineId, so it also fills that cache. Registry errors are caught and replaced by default
 * values instead of being thrown.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NLog;

namespace Dalrotia.SoftwareUpdater.Core
{
    public static class DeviceInfo
    {
        private const string LocalMachineRegistryKey = @"Software\Classes\{80b8c23c-16e0-4cd8-bbc3-cecec9a78b79}";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until GetMachineId first runs; after that it holds either the registry value or the
        /// static fallback, and is not read again.
        /// </summary>
        private static string machineId = null;
        private static string tokenId = null;
        /// <summary>
        /// Three states for isTrackingEnabled: -1 means not read yet, 0 means disabled, 1 means
        /// enabled.
        /// </summary>
        private static int tracking_enabled = -1;

        private const string telemetry = "telemetry";
        private const string trackingProject = "trackingProject";
        private const string TelemetryEnabled = "telemetry_enabled";

        private static string CreateNewGuid()
        {
            // Joins one full 32-character hex GUID with the first 8 characters of a second GUID,
            // giving a 40-character lowercase hex string.
            return (Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8)).ToLower();
        }

        /// <summary>
        /// Returns null when the key is missing, the value is absent or the read throws;
        /// GetMachineId treats null as the signal to use the static GUID.
        /// </summary>
        private static string GetTelemetry()
        {
            try
            {
                object machineIdObject = null;
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (var telemetryKey = hklm.OpenSubKey(LocalMachineRegistryKey))
                    {
                        if (telemetryKey == null)
                        {
                            Logger.Error("Cannot open registry key to save telemetry to the registry, using temporary values   \n");
                            return null;
                        }

                        machineIdObject = telemetryKey.GetValue(telemetry);
                    }
                }

                return machineIdObject?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot read telemetry from the registry, using temporary values! \n");
                return null;
            }
        }

        private static string GetToken()
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (var telemetryKey = hklm.OpenSubKey(LocalMachineRegistryKey))
                    {
                        if (telemetryKey == null)
                        {
                            return "MIXPANEL_PROD_TOKEN";
                        }

                        // Only the exact, case-sensitive strings "DEV" and "CI" select their own
                        // tokens; a missing value, any other text, a missing key or an exception
                        // all give the production token.
                        var token = telemetryKey.GetValue(trackingProject);
                        if (token == null)
                        {
                            token = "MIXPANEL_PROD_TOKEN";
                        }
                        else if (token.ToString() == "DEV")
                        {
                            token = "MIXPANEL_DEV_TOKEN";
                        }

                        else if (token.ToString() == "CI")
                        {
                            token = "MIXPANEL_CI_TOKEN";
                        }

                        else token = "MIXPANEL_PROD_TOKEN";

                        return token.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetToken() failure, rolling back to prod_value \n");
                return "MIXPANEL_PROD_TOKEN";
            }
        }

        public static string GetStaticGuid()
        {
            // Removing the hyphens yields 32 uppercase hex characters; this is the fallback
            // machine ID, which isTrackingEnabled reads as telemetry being off.
            return "34EE2D53-1F13-41EC-BB44-BE7F20D4E06F".Replace("-", "");
        }

        public static bool isTrackingEnabled()
        {
            // This check runs before the cache on every call, so the fallback machine ID always
            // disables tracking and overwrites any cached value with 0.
            if (GetMachineId() == GetStaticGuid())
            {
                Logger.Warn("Mixpanel tracking disabled : no telemetry !\n");
                tracking_enabled = 0;
                return false;
            }

            if (tracking_enabled == 0 || tracking_enabled == 1)
                return tracking_enabled != 0;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (var telemetryKey = hklm.OpenSubKey(LocalMachineRegistryKey))
                    {
                        if (telemetryKey == null)
                        {
                            Logger.Error("Cannot read enable_telemetry value, enabling telemetry \n");
                            tracking_enabled = 1;
                            return tracking_enabled != 0;
                        }

                        var trackingEnabled = telemetryKey.GetValue(TelemetryEnabled)?.ToString();

                        // Only the exact string "0" disables tracking; a missing value (null) or
                        // any other text, such as "false", enables it.
                        tracking_enabled = trackingEnabled == "0" ? 0 : 1;
                    }
                }
            }

            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot read enable_telemetry value, enabling telemetry \n");
                tracking_enabled = 1;
            }

            return tracking_enabled != 0;
        }

        public static string GetMachineId()
        {
            // The result is cached even when it is the fallback, so a value written to the
            // registry later is not picked up by this process.
            return machineId ?? (machineId = GetTelemetry() ?? GetStaticGuid());
        }

        public static string GetTrackingToken()
        {
            return tokenId ?? (tokenId = GetToken());
        }
    }
}
