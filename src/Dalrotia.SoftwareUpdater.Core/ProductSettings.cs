/*
 * Loads, holds and saves the updater's user settings as a serialized ProductSettingsEntity in
 * SwuConfig.json inside an application folder. Construction runs Initialize, which starts from
 * built-in defaults, overlays what the file holds and sets the process-wide default thread
 * culture. Each Save method first re-reads the file through UpdateToLastSavedSettings, changes one
 * field and writes the whole object back through SaveCurrentSetting, so fields stored by other
 * code since loading are kept. Around each read and write, SetPublicRights replaces the file's
 * ACL. The settings path is refused when the file is a symbolic or hard link.
 */
using Dalrotia.SoftwareUpdater.Core.Utils;
using Microsoft.Win32.SafeHandles;
using NLog;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Dalrotia.SoftwareUpdater.Core
{
    public class ProductSettings
    {
        /// <summary>
        /// Falls back to ProductInfo.FullAppDataPath when no folder is given, and it is fixed after
        /// construction. Both the settings file and the folder removal in SetPublicRights use it.
        /// </summary>
        internal readonly string ApplicationFolder;

        internal readonly string ConfigFileName = "SwuConfig.json";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lazy&lt;T&gt; built from a delegate uses the thread-safe default mode, so Instance runs
        /// the constructor and Initialize at most once per process, with the default folder.
        /// </summary>
        private static readonly Lazy<ProductSettings> Lazy =
            new Lazy<ProductSettings>(() => new ProductSettings(null));

        public ProductSettings(string appFolder = null)
        {
            ApplicationFolder = appFolder ?? ProductInfo.FullAppDataPath;
            Initialize();
        }

        public static ProductSettings Instance => Lazy.Value;

        /// <summary>
        /// Initialize assigns it before anything reads it. The getters below dereference it and its
        /// AutoUpdate without null checks.
        /// </summary>
        public ProductSettingsEntity Setting { get; set; }

        /// <summary>
        /// Number of UI opens today
        /// </summary>
        public int UIOpenToday { get; set; }

        #region Products setting methods

        /// <summary>
        /// AutoUpdate is non-null after Initialize, because the defaults create it and
        /// ApplySavedSetting replaces it only with a non-null value.
        /// </summary>
        internal ProductSettingsEntity.ProductAutoUpdateMode GetAutoUpdateMode()
        {
            return Setting.AutoUpdate.Mode;
        }

        /// <summary>
        /// "12,34" gives ["12","34"], but " 12, 34" keeps the spaces in each element. A blank list
        /// gives null rather than an empty array.
        /// </summary>
        internal string[] GetAutoUpdateIdList()
        {
            if (!string.IsNullOrWhiteSpace(Setting.AutoUpdate.ListOfProgramIds))
                return Setting.AutoUpdate.ListOfProgramIds.Split(',');
            else
                return null;
        }

        internal ProductSettingsEntity.NewVersionDisplayInfoMode GetNewVersionDisplayInfoState()
        {
            return Setting.NewVersionDisplayInfo;
        }

        internal ProductSettingsEntity.NewVersionDisplayInfoMode GetMajorUpgradeNotificationState()
        {
            return Setting.MajorUpgradeNotification;
        }

        internal string GetSettingsFilePath()
        {
            // Returns the combined path even when the file does not exist, so SaveCurrentSetting
            // can create it.
            var settingPath = Path.Combine(ApplicationFolder, ConfigFileName);
            FileInfo fileInfo = new FileInfo(settingPath);
            if (File.Exists(settingPath) && (fileInfo.IsSymbolicLink() || fileInfo.IsHardLink()))
            {
                // Callers see File.Exists("") as false, so loading is skipped.
                // File.WriteAllText("") throws ArgumentException, which SaveCurrentSetting catches
                // before returning false.
                return string.Empty;
            }

            return settingPath;
        }

        internal bool SetPublicRights(string file)
        {
            var fInfo = new FileInfo(file);
            if (fInfo.Exists == false)
                return false;
            try
            {
                // Any textual difference between the resolved final path and the given one counts
                // as a redirect, for example when a folder on the way is a junction. A hard-linked
                // file counts as well.
                if (GetRealPath(file) != file || fInfo.IsHardLink())
                {
                    File.Delete(file);
                    // Directory.Delete without recursion throws when the folder still has other
                    // entries. The catch below then logs the error and returns false.
                    System.IO.Directory.Delete(ApplicationFolder);
                    return false;
                }
                // The new ACL holds a single FullControl rule for the well-known World (Everyone)
                // SID.
                var acl = new FileSecurity();
                acl.AddAccessRule(
                    new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl, AccessControlType.Allow));
                // The first true marks the ACL as protected, so rules inherited from the folder
                // stop applying to the file.
                acl.SetAccessRuleProtection(true, true);
                fInfo.SetAccessControl(acl);
            }
            catch (Exception e)
            {
                Logger?.Error(e.Message);
                return false;
            }
            return true;
        }

        internal void UpdateToLastSavedSettings()
        {
            try
            {
                var fileName = GetSettingsFilePath();
                if (File.Exists(fileName))
                {
                    // The result is ignored. If the check deleted the file, ReadAllText throws,
                    // the catch logs the error and Setting stays as it was.
                    SetPublicRights(fileName);
                    var savedSettings = Helper.DeserializeObject<ProductSettingsEntity>(File.ReadAllText(fileName));
                    // Unlike Initialize, this overlays the file onto the current Setting instead
                    // of fresh defaults, so in-memory values survive when the file lacks them.
                    ApplySavedSetting(savedSettings);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        internal void ApplySavedSetting(ProductSettingsEntity savedSettings)
        {
            // A null result from an unreadable or absent file leaves every field unchanged.
            if (savedSettings != null)
            {
                // A blank saved culture keeps the current one, which in Initialize is the
                // launcher-derived default.
                if (!string.IsNullOrWhiteSpace(savedSettings.CultureInfoName))
                    Setting.CultureInfoName = savedSettings.CultureInfoName;
                // These fields are copied unconditionally, so whatever the deserializer produced
                // for them replaces the defaults.
                Setting.ChromeBrowser = savedSettings.ChromeBrowser;
                Setting.TimeStampUiOpened = savedSettings.TimeStampUiOpened;
                Setting.MixPanelTracking = savedSettings.MixPanelTracking;
                Setting.IvantiPingsPerDay = savedSettings.IvantiPingsPerDay;
                Setting.IvantiToday = savedSettings.IvantiToday;
                Setting.UIOpenToday = savedSettings.UIOpenToday;
                if (savedSettings.AutoUpdate != null)
                {
                    // Setting then shares the deserialized AutoUpdate object itself, rather than a
                    // copy.
                    Setting.AutoUpdate = savedSettings.AutoUpdate;
                    Setting.AutoUpdate.ListOfProgramIds = savedSettings.AutoUpdate.ListOfProgramIds;
                    Setting.AutoUpdate.Mode = savedSettings.AutoUpdate.Mode;
                }
                Setting.HeartBeatNotice = savedSettings.HeartBeatNotice;
                Setting.NewVersionDisplayInfo = savedSettings.NewVersionDisplayInfo;
                Setting.MajorUpgradeNotification = savedSettings.MajorUpgradeNotification;
                Setting.NotificationNotice = savedSettings.NotificationNotice;
            }
        }

        internal void Initialize()
        {
            // Resetting to defaults first means a missing, unreadable or refused file still leaves
            // a complete Setting.
            Setting = GetDefaultSettings();
            ProductSettingsEntity savedSettings = null;
            try
            {
                var fileName = GetSettingsFilePath();
                if (File.Exists(fileName))
                {
                    SetPublicRights(fileName);
                    savedSettings = Helper.DeserializeObject<ProductSettingsEntity>(File.ReadAllText(fileName));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // When savedSettings is still null, the call changes nothing.
            ApplySavedSetting(savedSettings);
            // set thread current culture accordingly auto detect or use saved settings
            try
            {
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(Setting.CultureInfoName);
                // A name Windows does not recognise can still yield a user custom culture rather
                // than an exception. That result and any exception both fall back to en-US.
                if ((CultureInfo.DefaultThreadCurrentCulture.CultureTypes & CultureTypes.UserCustomCulture) ==
                    CultureTypes.UserCustomCulture)
                    CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            }
            catch (Exception)
            {
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            }
        }

        internal ProductSettingsEntity GetDefaultSettings()
        {
            // IvantiToday starts as today's date in invariant dd.MM.yyyy form, for example
            // 05.03.2024, with zero pings and the default AutoUpdate mode All.
            return new ProductSettingsEntity
            {
                NewVersionDisplayInfo = ProductSettingsEntity.NewVersionDisplayInfoMode.Initial,
                MajorUpgradeNotification = ProductSettingsEntity.NewVersionDisplayInfoMode.Initial,
                CultureInfoName = GetLanguageOfLauncher(),
                ChromeBrowser = true,
                MixPanelTracking = "1",
                IvantiPingsPerDay = 0,
                UIOpenToday = 0,
                IvantiToday = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                AutoUpdate = new ProductSettingsEntity.AutoUpdateSettings
                {
                    Mode = ProductSettingsEntity.DefaultUpdateMode,
                    ListOfProgramIds = string.Empty
                }
            };
        }

        /// <summary>
        /// The Language of the launcher at the installation/first run time
        /// </summary>
        /// <returns>
        /// The supported Language by the updater otherwise en-US
        /// </returns>
        internal string GetLanguageOfLauncher()
        {
            // Stays null unless some line maps to a supported language, and null becomes en-US
            // below.
            string language = null;
            try
            {
                var cfgPath = GetLauncherCfgPath();
                if (File.Exists(cfgPath))
                {
                    // Every matching line is processed and each match overwrites language, so the
                    // last supported entry in the file wins.
                    foreach (var line in File.ReadAllLines(cfgPath))
                    {
                        if (line.Contains("key=\"LanguageName\""))
                        {
                            // Adding 7 skips value= and the opening quote. For <add
                            // key="LanguageName" value="de-AT" /> the substring is de-AT, which
                            // maps to de-DE.
                            var startIdxOfValue = line.IndexOf("value=", StringComparison.Ordinal) + 7;
                            var endIdxOfValue = line.IndexOf("\"", startIdxOfValue, StringComparison.Ordinal);
                            // An invalid culture name throws here. The catch logs it and stops the
                            // scan, which keeps any language already found.
                            var cultureInfo = new CultureInfo(line.Substring(startIdxOfValue,
                                endIdxOfValue - startIdxOfValue));
                            if (cultureInfo.Name.StartsWith("de"))
                                language = "de-DE";
                            if (cultureInfo.Name.StartsWith("en"))
                                language = "en-US";
                            if (cultureInfo.Name.StartsWith("es"))
                                language = "es-ES";
                            if (cultureInfo.Name.StartsWith("fr"))
                                language = "fr-FR";
                            if (cultureInfo.Name.StartsWith("it"))
                                language = "it-IT";
                            if (cultureInfo.Name.StartsWith("ja"))
                                language = "ja-JP";
                            if (cultureInfo.Name.StartsWith("nl"))
                                language = "nl-NL";
                            if (cultureInfo.Name.StartsWith("pl"))
                                language = "pl-PL";
                            if (cultureInfo.Name.StartsWith("pt"))
                                language = "pt-BR";
                            if (cultureInfo.Name.StartsWith("ru"))
                                language = "ru-RU";
                            if (cultureInfo.Name.StartsWith("tr"))
                                language = "tr-TR";
                            // Chinese is matched on the full region, so zh-HK matches nothing and,
                            // like any unlisted language such as sv-SE, ends as en-US.
                            if (cultureInfo.Name.StartsWith("zh-CN"))
                                language = "zh-CN";
                            if (cultureInfo.Name.StartsWith("zh-TW"))
                                language = "zh-TW";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            if (language == null)
                return "en-US";

            return language;
        }
        internal string GetLauncherCfgPath()
        {
            // The path is built under the 32-bit Program Files folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Dalrotia\Launcher\OESettings.config");
        }

        internal bool RemoveConfigFile()
        {
            var settignsPath = GetSettingsFilePath();
            if (File.Exists(settignsPath))
            {
                // The file's ACL is replaced with full control before the delete.
                SetPublicRights(settignsPath);
                try
                {
                    File.Delete(settignsPath);
                    // True only when an existing file was deleted. A missing or refused file, or a
                    // failed delete, gives false.
                    return true;
                }
                catch (Exception e)
                {
                    Logger?.Error(e.Message);
                }
            }

            return false;
        }

        internal bool ResetToDefault()
        {
            var ret = RemoveConfigFile();
            if (ret)
            {
                // With the file gone, Initialize falls back to defaults and also resets the
                // default thread culture.
                Initialize();
            }
            return ret;
        }

        internal bool SaveNewVersionDisplayInfoState(ProductSettingsEntity.NewVersionDisplayInfoMode mode)
        {
            try
            {
                // Re-reading first keeps fields saved by other code since load, because
                // SaveCurrentSetting writes the whole object.
                UpdateToLastSavedSettings();
                Setting.NewVersionDisplayInfo = mode;
                // The returned value is SaveCurrentSetting's result, which is false when the
                // folder is missing or the ACL cannot be set.
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        internal bool SaveMajorUpgradeNotificationState(ProductSettingsEntity.NewVersionDisplayInfoMode mode)
        {
            try
            {
                UpdateToLastSavedSettings();
                Setting.MajorUpgradeNotification = mode;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Sets and Saves the day of the ivanti pings
        /// </summary>
        public bool SaveIvantiToday(string ivantiToday)
        {
            try
            {
                // The caller supplies the string as is. No date format is checked here.
                UpdateToLastSavedSettings();
                Setting.IvantiToday = ivantiToday;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Sets and Saves up to date ivanti pings
        /// </summary>
        public bool SaveIvantiPingsPerDay(int ivantiPingsPerDay)
        {
            try
            {
                UpdateToLastSavedSettings();
                Setting.IvantiPingsPerDay = ivantiPingsPerDay;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        internal bool SaveBrowserSetting(bool usingChrom)
        {
            try
            {
                UpdateToLastSavedSettings();
                Setting.ChromeBrowser = usingChrom;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        internal bool SaveAutoUpdateSetting(ProductSettingsEntity.ProductAutoUpdateMode mode, string ids)
        {
            try
            {
                // Reloading may replace Setting.AutoUpdate with the file's object, and the null
                // check below covers a Setting without one.
                UpdateToLastSavedSettings();
                if (Setting.AutoUpdate == null)
                    Setting.AutoUpdate = new ProductSettingsEntity.AutoUpdateSettings();
                // The Mode setter throws InvalidDataContractException for an undefined value such
                // as (ProductAutoUpdateMode)7. The catch then logs it and returns false without
                // saving.
                Setting.AutoUpdate.Mode = mode;
                // A null ids keeps the stored list, while an empty string clears it.
                if (ids != null)
                    Setting.AutoUpdate.ListOfProgramIds = ids;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        internal bool SaveCultureSetting(string cultureInfoName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cultureInfoName))
                    return false;
                // Only the five-character xx-YY shape passes: de-DE is accepted, while zh-Hans and
                // de_DE are rejected.
                if (cultureInfoName.Length != 5 || cultureInfoName[2] != '-')
                    return false;
                // The culture applies process-wide before it is saved, and an unknown name throws
                // here, so nothing is stored.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(cultureInfoName);
                UpdateToLastSavedSettings();
                Setting.CultureInfoName = cultureInfoName;
                return SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        internal void SaveHeartBeatTimeStamp()
        {
            try
            {
                UpdateToLastSavedSettings();
                // Only the day of the year (1 to 366) is kept, with no year, so 5 March gives 64
                // in any non-leap year.
                Setting.HeartBeatNotice = DateTime.Now.DayOfYear;
                // The save result is dropped, so a failed write is silent to callers.
                SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        internal void SaveNotificationTimeStamp()
        {
            try
            {
                UpdateToLastSavedSettings();
                Setting.NotificationNotice = DateTime.Now.DayOfYear;
                SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        internal void SaveUiOpenedTimeStamp()
        {
            try
            {
                UpdateToLastSavedSettings();
                Setting.TimeStampUiOpened = DateTime.Now.DayOfYear;
                SaveCurrentSetting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        internal int GetUiOpenedTimeStamp()
        {
            // Returns the in-memory value without re-reading the file.
            return Setting.TimeStampUiOpened;
        }
        #endregion

        #region private methods and props
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr SecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Passed as dwCreationDisposition, so CreateFile opens only an existing object and never
        /// creates one.
        /// </summary>
        private const int CREATION_DISPOSITION_OPEN_EXISTING = 3;
        /// <summary>
        /// Backup semantics let CreateFile open a directory handle as well as a file handle.
        /// </summary>
        private const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFinalPathNameByHandle(
        [In] IntPtr hFile,
        [Out] StringBuilder lpszFilePath,
        [In] int cchFilePath,
        [In] int dwFlags);

        /// <summary>
        /// Throws IOException for a missing path and Win32Exception when the handle or the final
        /// path cannot be obtained. SetPublicRights turns either into a logged false.
        /// </summary>
        public static string GetRealPath(string path)
        {
            if (!Directory.Exists(path) && !File.Exists(path))
                throw new IOException("Path not found");
            // DirectoryInfo.FullName makes the path absolute for both files and folders.
            var target = new DirectoryInfo(path).FullName;
            using SafeFileHandle handle = CreateFile(target, 0, 2, IntPtr.Zero, CREATION_DISPOSITION_OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var sb = new StringBuilder(512);
            //    The GetFinalPathNameByHandle() function only handles absolute local paths and UNC paths.
            //    Volume GUID paths: Use the GetFinalPathNameByHandle() function for a GUID path returned by functions, such as GetVolumeNameForVolumeMountPoint and FindFirstVolumeMountPoint. However, 
            //    a GUID path is also permitted as input to the CreateFile function.
            //    Network paths: Because GetFinalPathNameByHandle() can return a UNC path, a drive–based path, or a GUID path, 
            //    call GetFinalPathNameByHandle() to normalize network paths, such as those beginning with "\\?\" or "\\server\share", to drive–based paths ("C:\Dir\File.txt")
            //    or GUID paths("\\? \Volume{GUID}\Dir\File.txt\").
            //    If you call GetFinalPathNameByHandle() to return a UNC path, it is not guaranteed to be normalized, 
            //    and the function should therefore be called recursively.
            //    Custom Redirections:This function will always return the "real" path, regardless of the mapping used to access the object.Redirections to files, 
            //    such as DefineDosDevice results, are not successful, unless they represent some alternative path to a file.
            // 0 is a failure, and a result past the buffer is the size it would need.
            var length = GetFinalPathNameByHandle(handle.DangerousGetHandle(), sb, sb.Capacity, 0);
            // With a 512-character buffer, any final path of 512 characters or more is treated as
            // a failure.
            if (length == 0 || length >= sb.Capacity)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // strip the/"\\?\"
            if (sb.Length >= 4 && sb[0] == '\\' && sb[1] == '\\' && sb[2] == '?' && sb[3] == '\\')
                return sb.ToString().Substring(4);
            // For example \\?\C:\Data\SwuConfig.json is returned as C:\Data\SwuConfig.json, which
            // can then be compared textually with the given path.
            return sb.ToString();
        }

        /// <summary>
        /// Save the current ProductSettingsEntity to file
        /// </summary>
        /// <returns>true on success otherwise false</returns>
        private bool SaveCurrentSetting()
        {
            try
            {
                // Serializing first means a serialization failure is caught before any file is
                // touched.
                string settingString = Helper.SerializeObject(Setting);

                // The folder is never created here, so a missing folder gives false and nothing is
                // written.
                if (Directory.Exists(ApplicationFolder))
                {
                    string settingFilePath = GetSettingsFilePath();
                    File.WriteAllText(settingFilePath, settingString);
                    // A written file whose ACL cannot be set or checked is still reported as
                    // false.
                    return SetPublicRights(settingFilePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }
        #endregion
    }
}
