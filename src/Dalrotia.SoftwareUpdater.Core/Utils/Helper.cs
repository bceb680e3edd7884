/*
 * Static helpers for an updater: machine identity, a cached connectivity check, culture lookups,
 * string, image, JSON and gzip conversions, and reads and writes of settings under one 32-bit HKLM
 * subkey. The trial methods share that subkey. IsTrialExpired stamps an expiry on first use.
 * GetUpdateableApplicationsCount and SetUpdateableApplicationsCount hold an app allowance.
 * RenewAppCounter refills that allowance after a reset period read through
 * GetTrialExpirationPeriodInDays. All four store numbers masked by EncryptValue, so a raw read
 * must pass through it again. Most methods catch and log their own exceptions and return a
 * fallback such as false, empty, null or a fixed default instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Dalrotia.SoftwareUpdater.Core.Base;
using Microsoft.Win32;
using NLog;
using ProductInfo = Dalrotia.SoftwareUpdater.Core.ProductInfo;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    /// <summary>
    /// Has no instance state; the caches and flags below are process-wide statics shared by every
    /// caller.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Cache from a culture's English name to its culture name, filled by GetCultureName,
        /// including misses stored as empty strings. It is a plain Dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> ListOfLanguages = new Dictionary<string, string>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Thread-safe cache of LCID to culture name used by LcidToCultureInfo; failed lookups are
        /// cached as empty strings so they are not retried.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> LcidToCultureList = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// One shared cryptographic generator serves every GetRandomArray call.
        /// </summary>
        private static RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
        /// <summary>
        /// Returned by ReadRegKeyForDeployEvents when the key opens but the named value is absent.
        /// </summary>
        public static int IVANTI_DEPLOY_DLL_REG_ENTRY_MISSING_ERROR = -4;
        /// <summary>
        /// Returned by ReadRegKeyForDeployEvents when the key cannot be opened or reading or
        /// converting the value throws.
        /// </summary>
        public static int IVANTI_DEPLOY_DLL_REG_ERROR = -5;

        private const string SwuServiceSchedulerDelayTimeKeyName = "SvcSchedulerDelayTime";
        /// <summary>
        /// The registry values named by this constant and the next three hold numbers passed
        /// through EncryptValue, not plain counts, ticks or days.
        /// </summary>
        private const string SwuTrialUpdateableAppsCount = "SvcParam0";
        private const string SwuTrialResetTimeStamp = "SvcParam1";
        private const string SwuTrialExpiresTimeStamp = "SvcParam10";
        private const string SwuTrialResetPeriod = "SvcParam11";

        private const string DisplayAdOptionRegKeyName = "DisplayAd";

        /// <summary>
        /// Cached result of GetMacGuid. Once set, it is reused for the rest of the process.
        /// </summary>
        private static string machineId;
        /// <summary>
        /// Null until ValidConnection first runs. After that it holds that first result, and later
        /// calls return it without checking the network again.
        /// </summary>
        public static bool? validConnection;

        /// <summary>
        /// Prefers the device's machine id and falls back to a static GUID when the lookup throws
        /// or yields blank text; either way the value ends up cached in machineId.
        /// </summary>
        public static string GetMacGuid()
        {
            try
            {
                // A blank id is cached too; it is non-null, so later calls skip the lookup and go
                // straight to the fallback below.
                if (machineId == null)
                {
                    machineId = DeviceInfo.GetMachineId();
                }
                if (!string.IsNullOrWhiteSpace(machineId))
                {
                    return machineId;
                }
            }
            catch (Exception ex)
            {
                Logger.Info(ex);
            }

            // Reached on exception or blank id; the fallback overwrites the cache, so subsequent
            // calls return it directly.
            machineId = DeviceInfo.GetStaticGuid();
            return machineId;
        }

        /// <summary>
        /// Only the first call's url is actually tested; any later url is ignored because the
        /// cached validConnection answers instead.
        /// </summary>
        public static bool ValidConnection(string url)
        {
            try
            {
                if (validConnection != null)
                {
                    return validConnection.Value;
                }
                // A ping to a fixed host must succeed before the url is requested; a failed ping
                // caches false without any HTTP request.
                var ping = new Ping();
                var pingreply = ping.Send("www.vendor-site.example");
                if (pingreply.Status != IPStatus.Success)
                {
                    validConnection = false;
                    return false;
                }

                // GetResponse throws for non-success HTTP statuses, so most failures reach the
                // empty catch and end as a cached false below.
                using (var response = (HttpWebResponse) WebRequest.Create(url).GetResponse())
                {
                    if (response == null || response.StatusCode != HttpStatusCode.OK)
                    {
                        validConnection = false;
                        return false;
                    }
                    validConnection = true;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Every exception, including DNS, timeout and HTTP errors, lands here and is cached as
            // false for the process lifetime.
            validConnection = false;
            return false;
        }

        /// <summary>
        /// Calculate on the X axes, the dpi percent from the current system; 96 dpi = 100%
        /// </summary>
        public static double GetCurrentSystemDpiScale()
        {
            // For example, a 144 dpi screen gives 144 / 96 = 1.5; only the horizontal dpi is
            // considered.
            return GetCurrentSystemDpi().X/96d;
        }

        /// <summary>
        /// Get the x and y axes (width and height), the dpi from the current system
        /// </summary>
        public static Point GetCurrentSystemDpi()
        {
            // The screen's graphics must be released after the reads, or it leaks on every call.
            using (Graphics desktop = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Graphics.FromHwnd with a zero handle targets the whole desktop; fractional dpi
                // values are truncated by the int casts.
                return new Point((int)desktop.DpiX, (int)desktop.DpiY);
            }
        }

        /// <summary>
        /// Maps a Windows LCID to a culture name, for example 1033 to "en-US"; 0 and unknown LCIDs
        /// both yield an empty string.
        /// </summary>
        public static string LcidToCultureInfo(int lcid)
        {
            if (lcid == 0)
            {
                return string.Empty;
            }

            string cultureByLcid;
            // TryGetValue leaves cultureByLcid null on a miss; a cached empty string is non-null,
            // so known failures skip the constructor.
            LcidToCultureList.TryGetValue(lcid, out cultureByLcid);
            if (cultureByLcid == null)
            {
                try
                {
                    // Passing false makes the culture ignore user overrides in the control panel,
                    // so the name depends only on the LCID.
                    cultureByLcid = new CultureInfo(lcid, false).Name;
                }
                catch (Exception)
                {
                    cultureByLcid = string.Empty;
                }
                // TryAdd lets concurrent callers race harmlessly: whichever adds first wins and
                // the other's equal result is dropped.
                LcidToCultureList.TryAdd(lcid, cultureByLcid);
            }
            return cultureByLcid;
        }


        /// <summary>
        /// Resolves a well-known SID, such as the local system or the built-in administrators
        /// group, to its localized account name, for example "DOMAIN\Name" form.
        /// </summary>
        public static string GetWindowsAccountName(WellKnownSidType accountType)
        {
            try
            {
                // Translate throws when the SID cannot be mapped on this machine; that path logs
                // and returns an empty string.
                var account = new SecurityIdentifier(accountType, null).Translate(typeof (NTAccount)) as NTAccount;
                return account == null ? string.Empty : account.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only 29 characters after trimming, made of uppercase letters, digits and
        /// hyphens, for example "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" (five groups of five plus four
        /// hyphens).
        /// </summary>
        public static bool ValidateOtc(string otc)
        {
            if (otc == null)
            {
                return false;
            }

            otc = otc.Trim();
            if (otc.Length != 29)
            {
                return false;
            }

            // Lowercase letters fail the match, so callers must upper-case input first if they
            // want to accept it.
            var rgx = new Regex("^[A-Z0-9\\-]+$");
            return rgx.IsMatch(otc);
        }

        /// <summary>
        /// Returns count bytes from the shared cryptographic generator; any count outside 1 through
        /// 8096 throws ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] GetRandomArray(int count)
        {
            if (count < 1 || count > 8096)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte[] data = new byte[count];
            rngCsp.GetBytes(data);
            return data;
        }

        /// <summary>
        /// Reads a file's shell Language detail, such as "English (United States)", and turns it
        /// into a culture name like "en-US"; a blank detail or lookup failure gives an empty
        /// string.
        /// </summary>
        public static string GetLanguagePropertyOfFile(string filePath)
        {
            var propertyValue = GetExtendedProperty(filePath, "Language");
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                return string.Empty;
            }

            try
            {
                return GetCultureName(propertyValue);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches the exact EnglishName of a culture, case-sensitively, and memoizes both hits and
        /// misses in ListOfLanguages.
        /// </summary>
        public static string GetCultureName(string englishName)
        {
            if (ListOfLanguages.ContainsKey(englishName))
            {
                Logger.Debug("Language found: Property '{0}' - Lang: {1}", englishName, ListOfLanguages[englishName]);
                return ListOfLanguages[englishName];
            }

            // Only reached on a cache miss; the scan walks every culture the framework knows and
            // takes the first exact English-name match.
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (culture.EnglishName == englishName)
                {
                    Logger.Debug("Language found: Property '{0}' - Lang: {1}", englishName, culture.Name);
                    ListOfLanguages.Add(englishName, culture.Name);
                    return culture.Name;
                }
            }

            Logger.Debug("No language found for property '{0}'", englishName);
            // Caching the miss as empty stops repeated full scans for names that will never match.
            ListOfLanguages.Add(englishName, string.Empty);
            return string.Empty;
        }

        /// <summary>
        /// Replaces characters invalid in paths (directory part) and in file names (last segment)
        /// with replaceWith, then collapses doubled replacements. For example "C:\dir\a??b.txt"
        /// becomes "C:\dir\a-b.txt".
        /// </summary>
        public static string CleanPath(string toCleanPath, string replaceWith = "-")
        {
            // The file name is everything after the last backslash; with no backslash the whole
            // input is treated as the file name and the directory part is empty.
            var splitPath = toCleanPath.Split('\\');
            var fileName = splitPath[splitPath.Length - 1];
            var path = toCleanPath.Substring(0, toCleanPath.Length - fileName.Length);

            // The directory part keeps its backslashes because they are not invalid path
            // characters, whereas the file-name set would have replaced them.
            path = Path.GetInvalidPathChars()
                .Aggregate(path, (current, badChar) => current.Replace(badChar.ToString(), replaceWith));
            fileName = Path.GetInvalidFileNameChars()
                .Aggregate(fileName, (current, badChar) => current.Replace(badChar.ToString(), replaceWith));

            // With an empty replacement the invalid characters are simply deleted and there is
            // nothing to collapse.
            if (!string.IsNullOrWhiteSpace(replaceWith))
            {
                path = path.Replace(replaceWith + replaceWith, replaceWith);
                fileName = fileName.Replace(replaceWith + replaceWith, replaceWith);
            }

            return path + fileName;
        }

        /// <summary>
        /// True only when the Channel value under the updater's 32-bit HKLM key reads exactly
        /// "beta"; the comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool IsBetaVersion()
        {
            try
            {
                object channelValue;
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return false;
                    }
                    channelValue = rk.GetValue("Channel");
                    if (channelValue == null)
                    {
                        return false;
                    }
                }
                return string.Equals(channelValue.ToString(), "beta");
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the raw Channel value from the same key as IsBetaVersion, defaulting to
        /// "release" when the key or value is missing or reading fails.
        /// </summary>
        public static string GetDeployChannel()
        {
            try
            {
                object channelValue;
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return "release";
                    }
                    channelValue = rk.GetValue("Channel");
                    if (channelValue == null)
                    {
                        return "release";
                    }
                }
                return channelValue.ToString();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return "release";
        }

        /// <summary>
        /// XORs with a fixed mask, so the same call both masks and unmasks:
        /// EncryptValue(EncryptValue(x)) equals x. Every trial value is stored and read through it.
        /// </summary>
        public static long EncryptValue(long val)
        {
            return val ^ 62678480407150814L;
        }

        /// <summary>
        /// Returns the remaining app allowance: 0 if the trial expired or the stored value cannot
        /// be converted, 3 on first use (which also stores it), and -1 if an unexpected error
        /// escapes.
        /// </summary>
        public static long GetUpdateableApplicationsCount()
        {
            int freeAppsUpdates = 3;
            try
            {
                // IsTrialExpired may create the key and stamp an expiry date on its first call, so
                // this check also initializes the trial.
                if (IsTrialExpired())
                {
                    return 0;
                }
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    object result = null;
                    if (rk != null)
                        result = rk.GetValue(SwuTrialUpdateableAppsCount);
                    // A missing value or missing key means first use; the default of 3 is written
                    // back before being returned.
                    if (result == null)
                    {
                        SetUpdateableApplicationsCount(freeAppsUpdates);
                        return freeAppsUpdates;
                    }
                    try
                    {
                        // Unmasks the stored value; a value that is not numeric throws and falls
                        // to the 0 below.
                        return EncryptValue(Convert.ToInt64(result));
                    }
                    catch (Exception ex1)
                    {
                        Logger.Info(ex1);
                    }
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return -1;
        }

        /// <summary>
        /// Stores count masked by EncryptValue; writes are silently skipped once the trial has
        /// expired.
        /// </summary>
        public static void SetUpdateableApplicationsCount(long count)
        {
            try
            {
                // Checked before the key is opened: IsTrialExpired opens and closes the same key,
                // which under Mono also closes a handle still open on it.
                if (IsTrialExpired())
                {
                    return;
                }
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return;
                    }
                    rk.SetValue(SwuTrialUpdateableAppsCount, EncryptValue(count));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Deletes the value whose name is keyName written in decimal; a missing value or any other
        /// failure is swallowed without logging.
        /// </summary>
        public static void DeleteRegKeyForDeployEvents(long keyName)
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return;
                    }
                    rk.DeleteValue(Convert.ToString(keyName));
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads the int stored under the decimal form of keyName, returning the missing-entry
        /// sentinel when absent and the error sentinel when the key or conversion fails.
        /// </summary>
        public static int ReadRegKeyForDeployEvents(long keyName)
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return IVANTI_DEPLOY_DLL_REG_ERROR;
                    }
                    return Convert.ToInt32(rk.GetValue(Convert.ToString(keyName), IVANTI_DEPLOY_DLL_REG_ENTRY_MISSING_ERROR));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return IVANTI_DEPLOY_DLL_REG_ERROR;
        }

        /// <summary>
        /// Refills the allowance to 3 once the stored reset time has passed, then pushes the reset
        /// time forward by the configured period (15 days by default). Returns true only when a
        /// refill happened.
        /// </summary>
        public static bool RenewAppCounter()
        {
            try
            {
                if (IsTrialExpired())
                {
                    return false;
                }
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return false;
                    }
                    // The reset time is stored as masked DateTime ticks in local time.
                    object result = rk.GetValue(SwuTrialResetTimeStamp);
                    // First call: schedules the next reset one period ahead and grants the initial
                    // 3 apps immediately.
                    if (result == null)
                    {
                        var resetTimeStamp = DateTime.Now.AddDays(GetTrialExpirationPeriodInDays());
                        rk.SetValue(SwuTrialResetTimeStamp, EncryptValue(resetTimeStamp.Ticks));
                        SetUpdateableApplicationsCount(3);
                        return true;
                    }
                    try
                    {
                        var val = EncryptValue(Convert.ToInt64(result));
                        // Still before the reset time, so no refill; for example, a reset stamped
                        // 15 days ago with a 15-day period has just become due.
                        if (val > DateTime.Now.Ticks)
                        {
                            return false;
                        }
                        // The next reset is measured from now, not from the previous reset time,
                        // so late calls do not accumulate missed periods.
                        rk.SetValue(SwuTrialResetTimeStamp,
                            EncryptValue(DateTime.Now.AddDays(GetTrialExpirationPeriodInDays()).Ticks));
                        SetUpdateableApplicationsCount(3);
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        Logger.Info(ex1);
                    }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// On first call stamps an expiry 30 days from now and reports not expired; afterwards
        /// compares the current local time with that stamp.
        /// </summary>
        public static bool IsTrialExpired()
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    // CreateSubKey returning null or any failure below counts as expired, so
                    // problems reading state fail toward the restricted mode.
                    if (rk == null)
                    {
                        return true;
                    }
                    object result = rk.GetValue(SwuTrialExpiresTimeStamp);
                    if (result == null)
                    {
                        var expiresDateTimeStamp = DateTime.Now.AddDays(30);
                        rk.SetValue(SwuTrialExpiresTimeStamp, EncryptValue(expiresDateTimeStamp.Ticks));
                        return false;
                    }
                    try
                    {
                        var val = EncryptValue(Convert.ToInt64(result));
                        // Expiry is inclusive: the exact stored tick already counts as expired.
                        return DateTime.Now.Ticks >= val;
                    }
                    catch (Exception ex1)
                    {
                        Logger.Info(ex1);
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return true;
        }

        /// <summary>
        /// Stores the reset period, in days, used by RenewAppCounter, masked like the other trial
        /// values.
        /// </summary>
        public static void SetTrialExpirationPeriod(long days)
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .CreateSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return;
                    }
                    rk.SetValue(SwuTrialResetPeriod, EncryptValue(days));
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns the masked period stored by SetTrialExpirationPeriod, or 15 days when it is
        /// missing, unreadable or not numeric.
        /// </summary>
        public static long GetTrialExpirationPeriodInDays()
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    // The null-conditional lets a missing key fall through to the default instead
                    // of throwing.
                    object period = rk?.GetValue(SwuTrialResetPeriod);
                    if (period != null)
                    {
                        try
                        {
                            return EncryptValue(Convert.ToInt64(period));
                        }
                        catch (Exception ex1)
                        {
                            Logger.Info(ex1);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return 15;
        }

        /// <summary>
        /// Returns the stored scheduler delay as an int, or 0 when the key or value is missing or
        /// not convertible.
        /// </summary>
        public static int GetServiceSchedulerStartDelayTime()
        {
            try
            {
                using (
                    RegistryKey rk =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                            .OpenSubKey(@"Software\Dalrotia\SoftwareUpdater"))
                {
                    if (rk == null)
                    {
                        return 0;
                    }
                    object delayTime = rk.GetValue(SwuServiceSchedulerDelayTimeKeyName);
                    if (delayTime != null)
                    {
                        try
                        {
                            return Convert.ToInt32(delayTime);
                        }
                        catch (Exception ex1)
                        {
                            Logger.Info(ex1);
                        }
                    }
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return 0;
        }

        /// <summary>
        /// Returns true without consulting the registry.
        /// </summary>
        public static bool GetDisplayAdOption()
        {
            return true;
        }
        
        /// <summary>
        /// Reads the first ExtendedVersionInformationAttribute on the entry assembly, returning
        /// empty when there is no managed entry assembly or no such attribute.
        /// </summary>
        public static string GetExtendedVersionInformation()
        {
            Type entryType = null;
            Assembly assembly = Assembly.GetEntryAssembly();
            string result = string.Empty;
            if (assembly != null)
            {
                // The assembly of the type that declares Main is the entry assembly itself, so the
                // attribute is looked up on that assembly.
                entryType = assembly.EntryPoint.ReflectedType;
            }
            if (entryType != null)
            {
                object[] attributes = entryType.Module.Assembly.GetCustomAttributes(typeof(ExtendedVersionInformationAttribute), false);
                if (attributes.Length > 0)
                {
                    result = ((ExtendedVersionInformationAttribute)attributes[0]).ExtendedVersionInformation;
                }
            }
            return result;
        }

        /// <summary>
        /// Shallow-copies public readable, non-indexed properties onto same-named writable
        /// properties of exactly the same type; others are skipped, and an exception midway leaves
        /// earlier properties copied and is only logged.
        /// </summary>
        public static void CopySameProperties(object source, object destination)
        {
            try
            {
                if (source == null || destination == null)
                {
                    return;
                }

                var destinationType = destination.GetType();
                var sourceProps = source.GetType().GetProperties();
                foreach (var sourceProp in sourceProps)
                {
                    if (sourceProp.CanRead && sourceProp.GetIndexParameters().Length == 0)
                    {
                        var destinationProp = destinationType.GetProperty(sourceProp.Name);
                        // Types must be identical; an int source will not fill a long or nullable
                        // int destination.
                        if (destinationProp != null && destinationProp.CanWrite && destinationProp.PropertyType == sourceProp.PropertyType)
                        {
                            destinationProp.SetValue(destination, sourceProp.GetValue(source, null), null);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }
        
        /// <summary>
        /// Serializes with a DataContract JSON serializer built for TE rather than obj's runtime
        /// type, and returns UTF-8 text; null input or a serializer error yields null.
        /// </summary>
        public static string SerializeObject<TE>(object obj)
        {
            if (obj == null)
            {
                Logger.Error("SerializeObject<TE>: obj is null!");
                return null;
            }
            try
            {
                var ser = new DataContractJsonSerializer(typeof(TE));
                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, obj);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        public static string SerializeObject<TE>(TE obj)
        {
            // The cast to object selects the overload above instead of calling this one again.
            return SerializeObject<TE>((object)obj);
        }

        /// <summary>
        /// Parses JSON into TE, returning default(TE) for blank input or any parse or type error.
        /// </summary>
        public static TE DeserializeObject<TE>(string obj)
        {
            if (string.IsNullOrWhiteSpace(obj))
            {
                Logger.Error("DeserializeObject<TE>: obj is null or empty!");
                return default(TE);
            }
            try
            {
                var ser = new DataContractJsonSerializer(typeof(TE));
                // The text is handed to the reader as UTF-16 bytes; the JSON reader detects that
                // encoding itself.
                using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(obj)))
                {
                    return (TE)ser.ReadObject(ms);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return default(TE);
        }

        /// <summary>
        /// Like the generic form but resolves the target type by name at run time, returning null
        /// for blank input, an unresolved type or a parse failure.
        /// </summary>
        public static object DeserializeObject(string serializedResult, string typeName)
        {
            if (string.IsNullOrWhiteSpace(serializedResult))
            {
                Logger.Error("DeserializeObject: serializedResult is null or empty!");
                return null;
            }
            if (string.IsNullOrWhiteSpace(typeName))
            {
                Logger.Error("DeserializeObject: typeName is null or empty!");
                return null;
            }
            // Type.GetType without an assembly-qualified name only finds types in the core library
            // or the calling assembly.
            var innerType = Type.GetType(typeName);
            if (innerType == null)
            {
                Logger.Error("DeserializeObject: innerType is null!");
                return null;
            }
            try
            {
                var ser = new DataContractJsonSerializer(innerType);
                using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(serializedResult)))
                {
                    return ser.ReadObject(ms);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units as raw bytes, two per character; for example "AB"
        /// becomes 41 00 42 00 on a little-endian machine. It is the inverse of GetString.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            if (str == null)
            {
                Logger.Error("GetBytes: str is null!");
                return null;
            }
            try
            {
                byte[] bytes = new byte[str.Length * sizeof(char)];
                Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
                return bytes;
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a string from raw UTF-16 bytes produced by GetBytes. An odd byte count makes
        /// the copy larger than the char buffer, which throws; the exception is logged and null
        /// returned.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            if (bytes == null)
            {
                Logger.Error("GetString: bytes is null!");
                return null;
            }
            try
            {
                var chars = new char[bytes.Length / sizeof(char)];
                Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
                return new string(chars);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        /// <summary>
        /// Remove surrounding quotes from input
        /// </summary>
        /// <param name="input">The string value to remove surrounding quotes from</param>
        public static string RemoveSurroundingQuotes(string input)
        {
            // Blank input becomes an empty string, never null.
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }
            // Trimming happens only when the text starts with a space, so a trailing-only space
            // stays and prevents the closing-quote match below.
            if (input.StartsWith(" ", StringComparison.CurrentCulture))
            {
                input = input.Trim();
            }
            if (input.StartsWith("\"", StringComparison.CurrentCulture) && input.EndsWith("\"", StringComparison.CurrentCulture) ||
                input.StartsWith("'", StringComparison.CurrentCulture) && input.EndsWith("'", StringComparison.CurrentCulture))
            {
                // The second Remove uses the original length: after dropping the first character
                // the last one sits at Length - 2. For example "\"C:\x.exe\"" becomes "C:\x.exe".
                input = input.Remove(0, 1).Remove(input.Length - 2, 1);
            }
            return input;
        }

        /// <summary>
        /// Tries three icon sources in turn and returns the first that works, or null. They are the
        /// binary's own icon, the shell-associated icon, and the file read as a raw .ico when the
        /// path contains ".ico". Each failure is logged at Info level.
        /// </summary>
        public static Image GetImageSourceFromPath(string filepath)
        {
            Image image = null;
            try
            {
                var converter = new ImageConverter();
                var extendedPath = ExtractFullPath(filepath);
                if (!string.IsNullOrEmpty(extendedPath))
                {
                    try
                    {
                        // The true argument is passed through to the extractor; any exception
                        // leaves image null so the next source is tried.
                        image = BinaryFileManager.ExtractIconFromFile(extendedPath, true);
                    }
                    catch(Exception exception)
                    {
                        Logger.Info(exception);
                    }
                }
                try
                {
                    if (image == null && !string.IsNullOrEmpty(extendedPath))
                    {
                        // The associated icon is disposed after conversion; the converter's Image
                        // is a separate object and survives that.
                        using (var icon = Icon.ExtractAssociatedIcon(extendedPath))
                            image = (Image) converter.ConvertFrom(icon);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Info(exception);
                }
                try
                {
                    // Contains rather than EndsWith, so any path with ".ico" anywhere qualifies.
                    if (image == null && !string.IsNullOrEmpty(extendedPath) && extendedPath.Contains(".ico"))
                    {
                        image = (Image) converter.ConvertFrom(File.ReadAllBytes(extendedPath));
                    }
                }
                catch(Exception exception)
                {
                    Logger.Info(exception);
                }
            }
            catch (Exception exception)
            {
                Logger.Info(exception);
            }
            return image;
        }

        /// <summary>
        /// Strips surrounding quotes and an icon index suffix from a DisplayIcon-style value, for
        /// example "C:\app.exe,0" becomes "C:\app.exe".
        /// </summary>
        public static string ExtractFullPath(string displayIcon)
        {
            if (string.IsNullOrEmpty(displayIcon))
            {
                return string.Empty;
            }

            displayIcon = RemoveSurroundingQuotes(displayIcon);

            string extractedBinPath;
            // Only a comma after the first character splits; a value starting with a comma is
            // returned whole.
            var commaIndex = displayIcon.IndexOf(",", StringComparison.Ordinal);
            if (commaIndex > 0)
            {
                extractedBinPath = displayIcon.Substring(0, commaIndex);
            }
            else
            {
                extractedBinPath = displayIcon;
            }

            return extractedBinPath;
        }

        /// <summary>
        /// Encodes the image as PNG and returns it in Base64; null input or an encoding failure
        /// yields null. ByteArrayStringToImage reverses it.
        /// </summary>
        public static string ImageToByteArrayString(Image img)
        {
            try
            {
                if (img != null)
                {
                    var iconStream = new MemoryStream();
                    img.Save(iconStream, System.Drawing.Imaging.ImageFormat.Png);
                    return Convert.ToBase64String(iconStream.ToArray());
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        public static Image ByteArrayStringToImage(string imgString)
        {
            try
            {
                if (imgString != null)
                {
                    // The stream is left open because an Image loaded from a stream reads from it
                    // for as long as the image is in use.
                    return Image.FromStream(new MemoryStream(Convert.FromBase64String(imgString)));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return null;
        }

        /// <summary>
        /// Uses the Shell.Application COM object through late binding to open the file's folder and
        /// read a detail column for the file. Blank arguments, a missing file or any COM failure
        /// yield an empty string.
        /// </summary>
        public static string GetExtendedProperty(string filePath, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(filePath))
            {
                return string.Empty;
            }

            var folderName = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);

            Shell32.Folder shell = null;
            try
            {
                // Looking the object up by ProgID avoids a compile-time interop reference;
                // NameSpace receives only the directory, and the file is found inside it by name.
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                var shell32Obj = Activator.CreateInstance(shellType);
                shell = (Shell32.Folder) shellType.InvokeMember("NameSpace",
                    BindingFlags.InvokeMethod, null, shell32Obj, new object[] {folderName});
            }
            catch(Exception exception)
            {
                Logger.Warn(exception.Message);
            }

            if (shell != null)
            {
                try
                {
                    int index = -1;
                    // Column headers are read by index until one named "Language" is found; the
                    // upper bound caps the scan if the header never appears.
                    for (int i = 0; i < 32767; ++i)
                    {
                        if (shell.GetDetailsOf(null, i) == "Language")
                        {
                            index = i;
                            break;
                        }
                    }
                    // Item looks the file up by its name within the folder; a null result means
                    // the file is not present there.
                    var file = shell.Items().Item(fileName);
                    if (file != null)
                    {
                        return shell.GetDetailsOf(file, index);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Debug(exception);
                }
            }
                
            return string.Empty;
        }

        /// <summary>
        /// Gzips the UTF-8 bytes of text and prefixes the uncompressed byte length as a 4-byte
        /// integer in machine byte order, then Base64-encodes the whole. For example "abc" gets
        /// prefix 03 00 00 00 on a little-endian machine.
        /// </summary>
        public static string CompressString(string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);

            var ms = new MemoryStream();
            // leaveOpen is true so the memory stream survives disposing the gzip stream, which
            // must be disposed first to flush the final compressed block.
            using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                gzip.Write(buffer, 0, buffer.Length);
            }

            // Rewinding is required before reading the compressed bytes back out of the stream.
            ms.Position = 0;
            var compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            var gzipBuffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, gzipBuffer, 4, compressed.Length);
            // The length prefix lets DecompressString size its output buffer exactly before
            // inflating.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzipBuffer, 0, 4);
            return Convert.ToBase64String(gzipBuffer);
        }

        /// <summary>
        /// Reverses CompressString: reads the 4-byte length prefix, inflates the remaining bytes
        /// into a buffer of that size and decodes it as UTF-8.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            var gzipBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                // The prefix must use the same byte order as the machine that compressed; a
                // mismatched value gives a wrong buffer size.
                int msgLength = BitConverter.ToInt32(gzipBuffer, 0);
                ms.Write(gzipBuffer, 4, gzipBuffer.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0, read;
                    // Read may return fewer bytes than requested, so the loop keeps reading until
                    // the buffer is full or the stream ends.
                    while (offset < buffer.Length && (read = gzip.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// True only when the experiment key exists and its ExperimentID is a non-blank string.
        /// Here the default registry view is used, unlike the 32-bit view elsewhere, and a
        /// non-string value throws and ends as false.
        /// </summary>
        public static bool IsSpotlightActivated()
        {
            try
            {
                object experimentIdValue = null;

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
                    .OpenSubKey(@"Software\Classes\{80b8c23c-16e0-4cd8-bbc3-cecec9a78b79}"))
                {
                    if (rk == null)
                    {
                        Logger.Error("Cannot open registry key to read spotlight activation, fallback to normal user \n");
                        return false;
                    }
                    experimentIdValue = rk.GetValue("ExperimentID");
                }
                if (experimentIdValue == null)
                {
                    return false;
                }
                if (((String) experimentIdValue).Trim().Equals(""))
                {
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Cannot read spotlight activation from the registry, fallback to normal user! \n");
            }
            return false;
        }

        /// <summary>
        /// True when the IntegratedDriverUpdater value exists at all, whatever its type or content.
        /// </summary>
        public static bool IsDriverUpdaterIntegrated()
        {
            try
            {
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"Software\Dalrotia\Security\Features"))
                {
                    if (rk == null)
                        return false;

                    if (rk.GetValue("IntegratedDriverUpdater") != null)
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Both flags must read "true" in any letter case; the second registry read is skipped when
        /// the first is false.
        /// </summary>
        public static bool IsSpotlightUsingNewWCFAPI()
        {
            return GetStringRegistryKeyAsBoolean(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\Security\Features",
                "IntegratedSoftwareUpdater")
                && GetStringRegistryKeyAsBoolean(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "IntegratedNewWCFAPI");
        }

        /// <summary>
        /// Writes the string "true" that IsSpotlightUsingNewWCFAPI's second check looks for.
        /// </summary>
        public static void SetSwuUsingNewWCFAPIFlag()
        {
            SetStringRegistryKeyWithBoolean(RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "IntegratedNewWCFAPI",
                true);
        }

        public static bool IsNewWCFAPIMockedScanAndUpdateEnabled()
        {
            return GetStringRegistryKeyAsBoolean(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "NewWCFAPIMockedScanAndUpdate");
        }

        /// <summary>
        /// The registry holds whole seconds as a string; when missing or unparsable,
        /// defaultDuration is used after rounding to whole seconds. For example a default of 90 s
        /// with the value "30" gives 30 s.
        /// </summary>
        public static TimeSpan GetNewWCFAPIMockedUpdateDuration(TimeSpan defaultDuration)
        {
            return TimeSpan.FromSeconds(GetStringRegistryKeyAsInteger(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "NewWCFAPIMockedUpdateDurationSec",
                Convert.ToInt32(defaultDuration.TotalSeconds)));
        }

        public static TimeSpan GetNewWCFAPIMockedScanDuration(TimeSpan defaultDuration)
        {
            return TimeSpan.FromSeconds(GetStringRegistryKeyAsInteger(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "NewWCFAPIMockedScanDurationSec",
                Convert.ToInt32(defaultDuration.TotalSeconds)));
        }

        /// <summary>
        /// Off unless the value reads "true" in any letter case.
        /// </summary>
        public static bool ShouldIncludePatchesWithoutAutomaticDownloadsInScanResults()
        {
            return GetStringRegistryKeyAsBoolean(
                RegistryHive.LocalMachine,
                RegistryView.Registry32,
                @"Software\Dalrotia\SoftwareUpdater",
                "ShouldIncludePatchesWithoutAutomaticDownloadsInScanResults");
        }

        /// <summary>
        /// Stored as text from DateTimeOffset.ToString, which uses the current culture and omits
        /// fractions of a second, so the read-back value is only second-accurate.
        /// </summary>
        public static void SetSwuLastUpdateAttemptTime(DateTimeOffset lastUpdateTime)
        {
            SetStringRegistryKeyWithDateTimeOffset(RegistryHive.LocalMachine,
            RegistryView.Registry32,
            @"Software\Dalrotia\SoftwareUpdater",
            ProductInfo.SwuLastUpdateAttemptTimeStamp,
            lastUpdateTime);
        }

        /// <summary>
        /// Returns null when the value is missing or cannot be parsed in the current culture.
        /// </summary>
        public static DateTimeOffset? GetSwuLastUpdateAttemptTime()
        {
            return GetStringRegistryKeyAsDateTime(RegistryHive.LocalMachine,
            RegistryView.Registry32,
            @"Software\Dalrotia\SoftwareUpdater",
            ProductInfo.SwuLastUpdateAttemptTimeStamp);
        }

        /// <summary>
        /// Reads a per-product version string, keyed by productId, from a dedicated subkey; null
        /// when absent.
        /// </summary>
        public static string GetMockedProductUpdateVersion(string productId)
        {
            return GetStringRegistryKey(RegistryHive.LocalMachine,
            RegistryView.Registry32,
            @"Software\Dalrotia\SoftwareUpdater\MockedProductUpdateVersion",
            productId);
        }

        /// <summary>
        /// Each Get wrapper here turns any exception from GetRegistryKey into its own fallback:
        /// null, false, the default, or null.
        /// </summary>
        private static string GetStringRegistryKey(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName)
        {
            try
            {
                return GetRegistryKey(registryHive, registryView, subKey, valueName);
            }
            catch
            {
                return null;
            }
        }

        private static bool GetStringRegistryKeyAsBoolean(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName)
        {
            try
            {
                // A missing or non-"true" value is false; "TRUE" and "True" count as true.
                return GetRegistryKey(registryHive, registryView, subKey, valueName)?.ToLowerInvariant() == "true";
            }
            catch
            {
                return false;
            }
        }

        private static int GetStringRegistryKeyAsInteger(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName,
            int defaultValue)
        {
            try
            {
                // int.Parse throws on null or non-numeric text, which the catch turns into
                // defaultValue.
                return int.Parse(GetRegistryKey(registryHive, registryView, subKey, valueName));
            }
            catch
            {
                return defaultValue;
            }
        }

        private static DateTimeOffset? GetStringRegistryKeyAsDateTime(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName)
        {
            try
            {
                // Parsing uses the current culture, matching how
                // SetStringRegistryKeyWithDateTimeOffset wrote the value on the same machine.
                return DateTimeOffset.Parse(GetRegistryKey(registryHive, registryView, subKey, valueName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the strings "true" or "false" so the Get...AsBoolean readers can interpret them.
        /// </summary>
        private static void SetStringRegistryKeyWithBoolean(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName,
            bool value)
        {
            try
            {
                var stringValue = value ? "true" : "false";
                SetStringRegistryKey(registryHive,
                    registryView,
                    subKey,
                    valueName,
                    stringValue);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private static void SetStringRegistryKeyWithDateTimeOffset(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName,
            DateTimeOffset value)
        {
            try
            {
                // Formatting follows the current culture.
                var stringValue = value.ToString();
                SetStringRegistryKey(registryHive,
                    registryView,
                    subKey,
                    valueName,
                    stringValue);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        /// <summary>
        /// A missing subkey makes regKey null and GetValue throws, and a non-string value fails the
        /// cast; every caller catches these.
        /// </summary>
        private static string GetRegistryKey(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName)
        {
            using (var regKey = RegistryKey.OpenBaseKey(
                    registryHive, registryView)
                .OpenSubKey(subKey))
            {
                return (string)regKey.GetValue(valueName);
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the path, so writes succeed even on a fresh machine when
        /// permissions allow.
        /// </summary>
        private static void SetStringRegistryKey(RegistryHive registryHive,
            RegistryView registryView,
            string subKey,
            string valueName,
            string value)
        {
            using (var regKey = RegistryKey.OpenBaseKey(
                registryHive, registryView)
                .CreateSubKey(subKey))
            {
                if (regKey == null)
                {
                    return;
                }

                regKey.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// True when the experiment key's ExperimentGroup value equals "test" after trimming and
        /// lower-casing, for example " Test ".
        /// </summary>
        public static bool IsSpotlightExperimentGroupIsTest()
        {
            try
            {
                object experimentGroupValue = null;

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)
                    .OpenSubKey(@"Software\Classes\{80b8c23c-16e0-4cd8-bbc3-cecec9a78b79}"))
                {
                    if (rk == null)
                    {
                        Logger.Error("Cannot open registry key to read spotlight activation, fallback to normal user \n");
                        return false;
                    }
                    experimentGroupValue = rk.GetValue("ExperimentGroup");
                }
                if (experimentGroupValue == null)
                {
                    return false;
                }
                return ((String) experimentGroupValue).Trim().ToLower().Equals("test");
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Cannot read spotlight activation from the registry, fallback to normal user! \n");
            }
            return false;
        }
    }
}
