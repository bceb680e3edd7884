/*
 * Connects the HTML views of the updater window to the managed application. Each instance
 * registers itself with the browser control as the script object "external", so page script calls
 * its public methods, and it calls page functions by name through CallJavascriptMethod. Scan,
 * update, install, driver and product-change requests go to ApplicationController.Layer as jobs.
 * Job events come back as UI action events, through SendActionEvent and, for other views,
 * OnRegisterForAction, and as timed or overlay notifications built from translated strings.
 * Translation tables, the fallback icon, the first-scan flag and the scan-over-service flag are
 * static, so all instances in the process share them, and many handlers run on pool threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.DiaryStats;

using ServiceStack.Text;

using NLog;

namespace Dalrotia.SoftwareUpdater.WebUI.ScriptApis
{
    /// <summary>
    /// ComVisible(true) exposes the public members to the browser's COM-based script host; members
    /// marked ComVisible(false) below stay hidden from page script.
    /// </summary>
    [ComVisible(true)]
    public class ScriptApiBase: IScriptApi, IDisposable
    {
        // Used by all views to provide local translations of the current language.
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Translations for the current language.
        // In a way caching to prevent file access.
        private static StringTableData currentGlobalTable;

        // Translations for the default language.
        // In a way caching to prevent file access.
        private static StringTableData defaultGlobalTable;

        /// <summary>
        /// Guards PNG encoding in GetImageAsBase64ByteArray; because the lock object is static,
        /// encodings from all instances and threads run one at a time.
        /// </summary>
        private static readonly object LockObject = new object();

        /// <summary>
        /// Static, so it is true only until the first OnScanDone in the process completes; only
        /// that first completion raises InitialScanDone and passes true to
        /// CheckForNewVersionUpdate.
        /// </summary>
        private static bool firstScan = true;

        private static bool firstDriverScan = true;

        /// <summary>Image to be used instead of empty product icons.</summary>
        private static Image fallbackImage;

        // Cache of list of products for faster speed
        private Product[] cachedListOfProducts;

        // Used to detect redundant calls.
        private bool disposed;

        /// <summary>
        /// Raised synchronously by SendActionEvent on the caller's thread; without a subscriber the
        /// action is only logged at debug level.
        /// </summary>
        public event EventHandler<UiActionEventArgs> ActionCompleted;

        /// <summary>
        /// Runs the private constructor first, so the serializer, language and static string tables
        /// are ready before the browser registration below lets page script call in. Registering as
        /// "external" exposes this instance to the page, and subscribing to RegisterForAction
        /// routes actions raised elsewhere into HandleActionExtension and HandleAction. Each
        /// registration is skipped when its argument is null.
        /// </summary>
        protected ScriptApiBase(IApplicationController applicationController, IBrowserControl browser, string pageId)
            : this()
        {
            ApplicationController = applicationController;
            Browser = browser;
            // ScanOverService is static, so every new view sets it back to true for all instances,
            // replacing an earlier SetScanOverService(false).
            ScanOverService = true;
            PageId = pageId;

            if (browser != null)
            {
                browser.RegisterJavascript("external", this);
            }

            if (applicationController != null)
            {
                applicationController.RegisterForAction += OnRegisterForAction;
            }

            IsUpdateFeatureEnabled(null);

            // SendDailyAppOpenEvents is a static flag. The first instance built while it is set
            // sends the open events and clears it at the end of this block, so later views send
            // nothing until it is set again.
            if (SendDailyAppOpenEvents)
            {
                // The experiment id is stored on the tracker before the open events below are
                // sent.
                Tracker.abExperimentId = ApplicationController.GetCurrentExperimentIdAndSetToServiceTracker();

                // Notify backend that the app was opened
                ApplicationController.Layer.SendAarrrEvent(
                    "AppOpen", "Main", new Dictionary<string, object>());

                // Notify tracking that the app has been opened
                Tracker.Instance.SendEventAsync(EventType.Open, new Dictionary<string, object>
                {
                    {"UI opened", string.Empty },
                    {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
                });

                SendDailyAppOpenEvents = false;
            }
        }

        /// <summary>
        /// Standard constructor (chaining this in the hope, that the api dispatch order is
        /// the order of chaining, which quite sure is.)
        /// </summary>
        private ScriptApiBase()
        {
            // JavaScriptSerializer throws when serialized output or deserialized input exceeds
            // MaxJsonLength, so this limit caps every JSON payload handled through
            // ScriptSerializer, such as product and driver lists.
            ScriptSerializer = new JavaScriptSerializer
            {
                MaxJsonLength = 209715200
            };

            // Per instance: each view reports the driver-scan click to tracking once, on its first
            // user-started driver scan.
            FirstDriverScan = true;

            // Lokale Übersetzungen im JS benutzen. Die globalen bleiben in C#
            if (CurrentLanguage == null)
            {
                // CurrentLanguage is static, so it is calculated only by the first construction,
                // or by the first one after ResetCurrentLanguage cleared it.
                CurrentLanguage = Helper.CalculateCurrentLanguage();
            }

            // Nur einmal laden.
            if (fallbackImage == null)
            {
                // The icon resource is decoded once per process and stands in for missing product
                // icons in GetImageAsBase64ByteArray. If the resource stream is absent,
                // fallbackImage stays null and a product without an icon gets the empty string.
                var assembly = GetType().Assembly;
                var stream = assembly.GetManifestResourceStream("Dalrotia.SoftwareUpdater.WebUI.Resources.general.ico");
                if (stream != null)
                {
                    fallbackImage = new Bitmap(stream);
                }
            }

            // Globale Übersetzungen in C# benutzen/uebergeben
            if (defaultGlobalTable == null)
            {
                // Reads Lng\default\global.json. The static stays set after the load, so later
                // instances skip the file read.
                SetCurrentGlobalLanguageTable("default");
            }

            if (currentGlobalTable == null)
            {
                // Loaded after the default table. ResetCurrentLanguage clears only this table, so
                // a language change reloads just the current one.
                SetCurrentGlobalLanguageTable(CurrentLanguage);
            }
        }
      
        /// <summary>
        /// Maps an exec-mode command-line argument to a start page index: applications 1, drivers
        /// 2, settings 3, otherwise 0. An argument must equal the whole token exactly, and the
        /// first match in that order wins, so a command line holding both exec-mode=drivers and
        /// exec-mode=settings starts on 2.
        /// </summary>
        public int GetStartingPage()
        {
                string[] args = Environment.GetCommandLineArgs();
                if (args.Contains("exec-mode=applications"))
                    return 1;
                else if (args.Contains("exec-mode=drivers"))
                    return 2;
                else if (args.Contains("exec-mode=settings"))
                    return 3;
                else
                    return 0;
        }

        public IBrowserControl Browser { get; private set; }

        [ComVisible(false)]
        public JavaScriptSerializer ScriptSerializer { get; private set; }

        /// <summary>
        /// Static with a private setter. The constructor and SetScanOverService change it, and
        /// every scan and last-scan query passes it to the layer.
        /// </summary>
        protected static bool ScanOverService { get; private set; }

        [ComVisible(false)]
        protected static string CurrentLanguage { get; set; }

        /// <summary>
        /// Holds the last scan info serialized for the page by GetLastScanInfo or
        /// GetLastDriverScanInfo.
        /// </summary>
        protected LastScanInfoEx Infoex { get; set; }

        /// <summary>
        /// Holds the counts of the latest completed driver scan, set by OnDriverScanDone.
        /// </summary>
        protected LastScanInfoEx DriverInfoex { get; set; }

        [ComVisible(false)]
        protected IApplicationController ApplicationController { get; private set; }

        [ComVisible(false)]
        private string PageId { get; set; }

        /// <summary>
        /// Set by DisableApplication; once it is true, SendProductCommand ignores every further
        /// command on this instance.
        /// </summary>
        private bool Disabled { get; set; }

        private bool FirstDriverScan { get; set; }

        #region static methods

        /// <summary>
        /// Shows a standard message box with long text .Wrapper for MessageBox.
        /// </summary>
        /// <param name="generalMessageArg">Message to show.</param>
        public static void ShowUserMessageBox(GeneralMessageArg generalMessageArg)
        {
            // An explicit MessageText wins; the text id is translated only when MessageText is
            // null.
            var messageText = generalMessageArg.MessageText
                              ?? GetCurrentGlobalStringTranslation(generalMessageArg.MessageTextId);
            var messageBoxIcon = MessageBoxIcon.Information;

            // Progress, and any type not listed, keeps an empty title and the Information icon.
            var titel = string.Empty;
            switch (generalMessageArg.MessageType)
            {
                case EMessageType.CriticalConfigurationError:
                    titel = GetCurrentGlobalStringTranslation("global.titel.criticalConfiguration");
                    messageBoxIcon = MessageBoxIcon.Error;
                    break;
                case EMessageType.Critical:
                    titel = GetCurrentGlobalStringTranslation("global.titel.critical");
                    messageBoxIcon = MessageBoxIcon.Error;
                    break;
                case EMessageType.Error:
                    titel = GetCurrentGlobalStringTranslation("global.titel.error");
                    messageBoxIcon = MessageBoxIcon.Error;
                    break;
                case EMessageType.Warning:
                    titel = GetCurrentGlobalStringTranslation("global.titel.warning");
                    messageBoxIcon = MessageBoxIcon.Warning;
                    break;
                case EMessageType.Information:
                    titel = GetCurrentGlobalStringTranslation("global.titel.information");
                    messageBoxIcon = MessageBoxIcon.Information;
                    break;
                case EMessageType.Progress:
                    break;
            }

            // if another title is supplied, use it
            if (!string.IsNullOrWhiteSpace(generalMessageArg.MessageTitelId))
            {
                // A title id replaces the title chosen from the type above, while the icon chosen
                // from the type stays.
                titel = GetCurrentGlobalStringTranslation(generalMessageArg.MessageTitelId);
            }

            // MessageBox.Show blocks the calling thread until the user closes the box.
            MessageBox.Show(messageText, titel, MessageBoxButtons.OK, messageBoxIcon);
        }

        /// <summary>
        /// Returns a translated string with the given string. It searches first in the
        /// current language and second in the default language. Does not require init.
        /// </summary>
        /// <param name="strId">Current string to translate.</param>
        /// <param name="parameters">Any amount of parameters.</param>
        /// <returns>Returns a translated string.</returns>
        public static string GlobalTranslate(string strId, params object[] parameters)
        {
            try
            {
                // Both constructions run only for their side effects. The private ScriptApiBase
                // constructor loads the language and the static string tables if they are still
                // null, so translation works before any view exists. An exception here returns
                // null, while a blank id returns the empty string from the call below.
                new ProductSettings(null);
                new ScriptApiBase();
                return GetCurrentGlobalStringTranslation(strId, parameters);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }
       
        /// <summary>
        /// Returns translated string to display in the requesting UI.
        /// </summary>
        /// <param name="strId">Current ID of the resource string.</param>
        /// <param name="parameters">Any amount of parameters.</param>
        /// <returns>Returns the display string.</returns>
        /// <remarks>
        /// This method searches for the translation for the given strId in the current table. If
        /// the table contains no translation for the given string, it replies the translation from
        /// the default table.
        /// </remarks>
        public static string GetCurrentGlobalStringTranslation(string strId, params object[] parameters)
        {
            try
            {
                // A null or blank id skips both lookups, reaches the not-found log at the end and
                // returns the empty string. An id missing from both tables instead returns null
                // from inside this block, without that log.
                if (!string.IsNullOrWhiteSpace(strId))
                {
                    string value = null;
                    StringTableData.StringTableItem stringTableItem = null;

                    // 1. first try to find current translstion.
                    try
                    {
                        // If the current table is not loaded, this dereference throws; the
                        // exception is logged at Info level and the lookup continues in the
                        // default table.
                        stringTableItem = currentGlobalTable.StringTable.FirstOrDefault((x) => x.Id == strId);
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Could not find string for UI display in current table. {0}", ex.Message);
                    }

                    if (stringTableItem != null)
                    {
                        value = stringTableItem.Value;
                    }
                    else
                    {
                        // 2. if not succeeded, get it from the default language file.
                        try
                        {
                            // Reached only when the current table has no item with this id, and a
                            // value found here is logged as a warning. Example: an id present only
                            // in Lng\default\global.json returns the default text.
                            stringTableItem =
                                defaultGlobalTable.StringTable.FirstOrDefault((x) => x.Id == strId);
                        }
                        catch (Exception ex)
                        {
                            Logger.Info("Could not find string for UI display in current table. {0}", ex.Message);
                        }

                        if (stringTableItem != null)
                        {
                            Logger.Warn("String not found, return default for: " + strId);
                            value = stringTableItem.Value;
                        }
                    }

                    // Check, whether we actually got a string and, if so,
                    // additionally handle transmitted paramters.
                    if (!string.IsNullOrWhiteSpace(value) && parameters != null)
                    {
                        // parameters is an empty array, not null, when the caller passes no extra
                        // arguments, so string.Format still runs. A value with more placeholders
                        // than arguments throws FormatException, and the outer catch turns that
                        // into the empty string. A blank value is returned without formatting.
                        return string.Format(value, parameters);
                    }

                    // Null here when neither table holds the id.
                    return value;
                }
            }
            catch (Exception ex)
            {

                Logger.Error(strId + " : " + ex.Message);
            }

            Logger.Error("String not found!!!: " + strId);
            return string.Empty;
        }

        // return the V&I of the used assembly
        public static string GetVersionInformation()
        {
            string versionInformation = string.Empty;

            // Appends the executing assembly's Version in its ToString form, and adds _BETA when
            // the helper reports a beta build.
            versionInformation += Assembly.GetExecutingAssembly().GetName().Version;
            if (Dalrotia.SoftwareUpdater.Core.Utils.Helper.IsBetaVersion())
            {
                versionInformation += "_BETA";
            }

            return versionInformation;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Returns data for the V1-V2 detection message.
        /// </summary>
        /// <returns>Data for the V1-V2 detection message.</returns>
        public string GetVersionUpdateData()
        {
            try
            {
                // Prepare path.
                var filenameAndPath = "Lng\\versionUpdateV1toV2.json";
                // Reads the resource with the same true flag GetCoreStringTableAsJson passes; a
                // failed read is logged and returns the empty string.
                return Helper.GetFileContentFromResource(filenameAndPath, true);

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the registered user in format: Username (Company).
        /// </summary>
        /// <returns>The registered user.</returns>
        public string GetRegisteredUser()
        {
            return ApplicationController.Layer.GetRegisteredUser();
        }

        /// <summary>
        /// Returns the licence expiration date as string.
        /// </summary>
        /// <returns>The licence string.</returns>
        public string GetLicenceExpirationDate()
        {
            var licensestatus = LicenseInformationSingleton.Instance.LicenseStatus;
            string expDate = string.Empty;
            // A missing license status or LicenseTypes.None returns the empty string.
            if (licensestatus != null && licensestatus.LicenseType != LicenseTypes.None && licensestatus.ExpirationDate != null)
            {
               // Invariant culture keeps the slash separators and the month-first order whatever
               // the user's regional settings are.
               expDate = licensestatus.ExpirationDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            }

            return expDate;
        }

        // return the V&I of the used assembly
        public string GetVersionInfo()
        {
            // Instance wrapper so page script can reach the static version string.
            return GetVersionInformation();
        }

        public virtual void PostInitializeView()
        {
        }

        public void JsLog(string logText)
        {
            // Routes messages from page script into the log at debug level.
            Logger.Debug("JS log -> {0}", logText);
        }

        public int GetCountOfOutdatedApplications()
        {
            // The last-scan record only gates the count. Without any recorded scan the method
            // returns 0 and does not ask the layer.
            var info = ApplicationController.Layer.GetLastScanInfo(ScanOverService);
            if (info != null)
            {
                return ApplicationController.Layer.CountOfInstalledApplications(EApplicationTypes.Outdated);
            }

            return 0;
        }

        public string GetLastScanInfo(Boolean autoScan)
        {
            try
            {
                // Reads the stored scan record, then refreshes its counts from the layer's current
                // lists before serializing it for the page.
                var info = ApplicationController.Layer.GetLastScanInfo(ScanOverService);
                if (info != null)
                {
                    var installedApps = ApplicationController.Layer.ListOfInstalledApplications(EApplicationTypes.Installed);
                    var outdatedApps = ApplicationController.Layer.ListOfInstalledApplications(EApplicationTypes.Outdated);
                    int installed = 0;
                    int outdated = 0;
                    if (installedApps != null)
                    {
                        installed = installedApps.Count();
                    }
                    if (outdatedApps != null)
                    {
                        outdated = outdatedApps.Count();
                    }

                    // Live list counts replace the stored ones only when they are positive, so an
                    // empty or missing list keeps the count recorded with the scan. Example: 40
                    // installed and 0 outdated sets CountOfManagedProducts to 40 and leaves
                    // CountOfOutdatedProducts as stored.
                    if (outdated > 0) info.CountOfOutdatedProducts = outdated;
                    if (installed > 0) info.CountOfManagedProducts = installed;
                    Infoex = new LastScanInfoEx(info);
                    return ScriptSerializer.Serialize(Infoex);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Null when no scan was recorded or when anything above throws.
            return null;
        }

        public void Reboot()
        {
            // Runs shutdown through a hidden cmd window: -r restarts and -t 15 waits 15 seconds,
            // so the method returns at once while the restart is pending.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "cmd",

                WindowStyle = ProcessWindowStyle.Hidden
            };
            psi.Arguments = "/C shutdown -r -t 15";
            Process.Start(psi);
        }

        public string GetLastDriverScanInfo(Boolean autoScan)
        {
            try
            {
                // Serializes a newly created LastScanInfo. Both counters are 0, so neither
                // assignment below runs and the page gets the type's initial values. The result
                // also replaces Infoex.
                var info = new LastScanInfo();
                if (info != null)
                {
                    int installed = 0;
                    int outdated = 0;
                    if (outdated > 0) info.CountOfOutdatedProducts = outdated;
                    if (installed > 0) info.CountOfManagedProducts = installed;
                    Infoex = new LastScanInfoEx(info);
                    return ScriptSerializer.Serialize(Infoex);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Toggles the application error state. Closes all relevant process objects
        /// if an error occurs. The Busy Indicator, which is shown in error state,
        /// disables the UI.
        /// </summary>
        /// <param name="error">Error state.</param>
        public void SetErrorState(int error)
        {
            // The int is passed through unchanged; callers in this class pass
            // ErrorState.GeneralError cast to int.
            ApplicationController.SetGlobalError(error);
        }

        /// <summary>
        /// Returns the state of backservice if it is running.
        /// </summary>
        /// <returns>ErrorState</returns>
        public int GetApplicationErrorState()
        {
            // Reports only whether the layer's service is running, mapped to ErrorState values as
            // ints for script.
            return ApplicationController.Layer.ServiceIsRunning() ? (int)ErrorState.NoError : (int)ErrorState.GeneralError;
        }

        /// <summary>
        /// Checks if there any new version available to update
        /// </summary>
        /// <param name="forced">To Check if this is called from the LocationUpdateChecker</param>
        public void CheckForNewVersionUpdate(bool forced)
        {
            // Runs on a pool thread, so the caller returns at once. The overlay is shown only when
            // forced is true and the stored state is NotShownButDetected. After showing it, the
            // state is saved as Shown so the overlay appears once, and a failed save shows a
            // 4-second error notification.
            Task.Factory.StartNew(() =>
            {
                if (forced && ProductSettings.Instance.GetNewVersionDisplayInfoState() == ProductSettingsEntity.NewVersionDisplayInfoMode.NotShownButDetected)
                {
                    Thread.Sleep(100);
                    CallJavascriptMethod("showVersionUpdateOverlay");
                    if (!ProductSettings.Instance.SaveNewVersionDisplayInfoState(ProductSettingsEntity.NewVersionDisplayInfoMode.Shown))
                    {
                        DisplayTimedNotification(EMessageType.Error, null, "global.error.changeError", null, 4000);
                    }
                }
            });
        }

        /// <summary>
        /// Starts the driver scan.
        /// </summary>
        public bool ScanDrivers(bool userClicked)
        {
            // & on two bools evaluates both sides but gives the same result as &&. The click is
            // reported once per instance, and only for a scan the user started.
            if (FirstDriverScan & userClicked)
            {
                ScanDriverClicked();
                FirstDriverScan = false;
            }

            // Before the scan starts, pro users get the update-all button and other users have it
            // hidden.
            CallJavascriptMethod(IsProVersion() ? "ExternalShowUpdateAllButton" : "ExternalHideUpdateAllButton");

            Logger.Debug("UI-DriverScan job is started:  ) now sent Msg to UI");
            SendActionEvent(new UiActionEventArgs(EuiActionName.DriverScanBegin));

            // The job is only created here; the Completed handler is attached before StartJob runs
            // it.
            var result = ApplicationController.Layer.ScanListOfDriversAsync("#DriverScan#", ScanOverService, false, -1);

            if (result != null)
            {
                // Runs when the job ends. A successful end builds and sends the driver list
                // through OnDriverScanDone. Any other end tells the page the scan finished and
                // shows a 5-second database-connection error.
                result.Completed += (sender, e) =>
                {
                    if (e.State.SuccessfullEnd())
                    {
                        OnDriverScanDone(userClicked);
                    }
                    else
                    {
                        CallJavascriptMethod("ExternalDriverScanFinished");
                        DisplayTimedNotification(EMessageType.Error, null, "global.error.driver.databaseconnection", null, 5000);
                    }
                };

                result.StartJob();
                return true;
            }
            else
            {
                // A null job means the layer did not create a scan. The global error state is set,
                // and false tells script that nothing is running.
                SetErrorState((int)ErrorState.GeneralError);
                return false;
            }
        }
        /// <summary>
        /// Starts the scanning.
        /// </summary>
        /// <param name="initialScan">set to TRUE when this is the very first scan after app opened.</param>
        public bool ScanApplications(Boolean initialScan)
        {
          
            // Prevent multiple scanns to occur in a very short time when application is reopened. 
            if (initialScan)
            {
                // An initial scan is skipped when the last recorded scan is less than 600 seconds
                // old. Example: a scan 240 seconds ago goes straight to OnScanDone with the stored
                // results and returns true, while one 700 seconds ago starts a new job.
                // LastScanTime is compared with UtcNow, so it has to be stored in UTC.
                const int secondsUntilNextScan = 10 * 60; // 10 Min.
                var info = ApplicationController.Layer.GetLastScanInfo(ScanOverService);
                if (info != null
                    && (DateTime.UtcNow - info.LastScanTime).TotalSeconds < secondsUntilNextScan)
                {
                    // Short time so we skip scanning
                    OnScanDone(initialScan);
                    return true;
                }
            }
            // Begin scan as normal
            Logger.Debug("UI-Scan job is started:  ) now sent Msg to UI");
            SendActionEvent(new UiActionEventArgs(EuiActionName.ScanBegin));
            var result = ApplicationController.Layer.ScanListOfApplicationsAsync("#Scan#", ScanOverService, false, -1);
            if (result != null)
            {
                // A CurrentCount of -1 makes the page show the global.updatingConfiguration text,
                // passed as a string parameter. Any other count sends ProgressPercentage as a
                // number string, passed as a non-string parameter.
                result.StateChanged += (sender, args) =>
                {
                    if (args.State.CurrentCount == -1)
                    {
                        CallJavascriptMethod("ExternalSetProgressText", "global.updatingConfiguration", true);
                    }
                    else
                    {
                        CallJavascriptMethod("ExternalSetProgress", args.State.ProgressPercentage.ToString(), false);
                    }
                };
                result.Completed += (sender, e) =>
                {
                    // Only a successful end runs OnScanDone. A failure sets the global error state
                    // and does not tell the page that the scan ended.
                    if (e.State.SuccessfullEnd())
                    {
                        OnScanDone(initialScan);
                    }
                    else
                    {
                        ApplicationController.SetGlobalError((int)ErrorState.GeneralError);
                    }
                };

                result.StartJob();
                return true;
            }
            else
            {
                SetErrorState((int)ErrorState.GeneralError);
                return false;
            }
        }

        public void OnDriverScanDone(Boolean userClicked)
        {
            Logger.Debug("UI-DriverScan job is completed");
            // Outdated drivers come first, because descending order on a bool puts true first;
            // then the list is sorted by driver class and display name.
            var list = ApplicationController.Layer.ListOfInstalledDrivers(EApplicationTypes.Drivers)
                        .OrderByDescending(x => x.IsOutDated)
                        .ThenBy(x => x.DriverClass)
                        .ThenBy(x => x.DisplayName).ToList();
            var countOfInstalled = list.Count;
            var countOfOutdated = list.Count(x => x.IsOutDated);
          
            // Example: 12 drivers with 3 outdated give installed and managed 12, up to date 9,
            // outdated 3 and unsupported 0.
            var info = new LastScanInfo()
            {
                LastScanTime = DateTime.UtcNow.ToUniversalTime(),
                CountOfInstalledApplications = countOfInstalled,
                CountOfManagedProducts = countOfInstalled,
                CountOfUnsupportedProducts = 0,
                CountOfUptodateProducts = countOfInstalled - countOfOutdated,
                CountOfOutdatedProducts = countOfOutdated
            };
            
            // The counts are reported to the layer and the tracker before the page receives the
            // list.
            ScanDriverDone(info.CountOfUptodateProducts, countOfOutdated);

            DriverInfoex = new LastScanInfoEx(info);

            // fuer den Client json
            var listForClient = new ListInfoForClient()
            {
                Items = list.ToArray(),
                ScanInfo = DriverInfoex
            };


            // The page receives a single JSON object with Items and ScanInfo, the shape of
            // ListInfoForClient.
            var strData = ScriptSerializer.Serialize(listForClient);
            this.CallJavascriptMethod("ExternalShowDrivers", strData, false);
            CallJavascriptMethod("ExternalDriverScanFinished");

            // The update button is enabled only when at least one driver is outdated; with none,
            // this method leaves the button as it is.
            if (countOfOutdated>0)
                CallJavascriptMethod("ExternalDriverEnableUpdateButton");
        }

        /// <summary>
        /// Called after the scanning is done. This indirectly leads to the main window to be set to visible.
        /// </summary>
        public void OnScanDone(Boolean initialScan)
        {
            //  1) Send Msg to Javascript that the Js-Side scan is completed
            Logger.Debug("UI-Scan job is completed: 1 ) now sent Msg from api to js");
            // The page is told first, then all views through the action event, and only after that
            // are update jobs reconnected.
            CallJavascriptMethod("ExternalAsyncScanFinished");

            // We distribute the scan done event to all views. 
            Logger.Debug("UI-Scan job is completed: 2 ) now sent SendActionEvent");
            this.SendActionEvent(new UiActionEventArgs(EuiActionName.ScanDone));

            // async downloads are to be reconnected
            Logger.Debug("UI-Scan job is completed: 3 ) was initial, reconnect to downloads");
            // RegisterUpdateNotifications is handed to the layer as the callback for the jobs it
            // reconnects, together with the initial-scan flag.
            ApplicationController.Layer.ReconnectToUpdateJobs(this.RegisterUpdateNotifications, initialScan);
            //check for available new version locally
            this.CheckForNewVersionUpdate(firstScan);

            if (firstScan)
            {
                SendActionEvent(new UiActionEventArgs(EuiActionName.InitialScanDone));
            }

            // Cleared after the calls above, so the first completion both checks the version and
            // raises InitialScanDone. Because the flag is static, no later completion in any
            // instance does either.
            firstScan = false;
        }

        /// <summary>
        /// Navigates to another page in the same view.
        /// </summary>
        /// <param name="url">Destination url.</param>
        public void NavigateTo(string url)
        {
            // Without a controller the call is ignored.
            if (ApplicationController != null)
            {
                ApplicationController.ShowView(url);
            }
        }

        public void CloseApplication()
        {
            ApplicationController.CloseMe();
        }

        public void DocumentLoaded()
        {
            ApplicationController.DocumentLoaded();
        }

        public void OnUserClicked()
        {
            try
            {
                // The 3-second notice is shown before the dashboard opens. An exception from
                // OpenDashboard adds a no-connection error instead.
                DisplayTimedNotification(EMessageType.Information, null, "global.tryOpenExternalUrl", null, 3000);
                ApplicationController.Layer.OpenDashboard();
            }
            catch (Exception)
            {
                DisplayTimedNotification(EMessageType.Error, null, "global.error.noConnection", null, 3000);
            }
        }

        public void OnHelpClicked(string url)
        {
            // An empty url falls back to the translated help link, and option 0 opens it without
            // sending tracking events.
            if (string.IsNullOrEmpty(url))
            {
                url = GetCurrentGlobalStringTranslation("global.topmenu.help");
            }
            NewBrowserWindows(url, 0);
        }

        public void MinimizeApplication()
        {
            ApplicationController.MinimizeMe();
        }

        public void ChildFrameLoaded()
        {
            ApplicationController.ChildFrameLoaded();
        }

        public bool CanCloseApplication()
        {
            // Always allows the window to close.
            return true;
        }
        /// <summary>
        /// FB#7951: E-Mail notification's link format needs to be 'launcher.exe#applications' or 'launcher.exe#supportedapplications'
        /// </summary>
        public void GotoAnchor(string anchor)
        {
            // The anchor is wrapped in single quotes so the page receives it as a script string
            // literal.
            CallJavascriptMethod("ExternalGotoAnchor", string.Format("'{0}'", anchor));
        }

        public void HandleParameters(string parameters)
        {

            // Parses query-string syntax. Any non-blank startscan value, as in startscan=1, asks
            // the page to begin an application scan, and other keys are ignored.
            NameValueCollection col = HttpUtility.ParseQueryString(parameters);
            string startscan = col.Get("startscan");
            if (!string.IsNullOrWhiteSpace(startscan))
            {
                CallJavascriptMethod("ExternalBeginScanApplication");
            }
        }

        /// <summary>
        /// Reads the stringtable of applications or drivers.
        /// </summary>
        /// <param name="lng">Current language identifier.</param>
        /// <param name="category">Title of the content: "desktop"/"drivers"</param>
        /// <returns>string with strings.</returns>
        public string GetCoreStringTableAsJson(string lng, string category)
        {
            try
            {
                // Each part must be a single file-name segment, so it cannot add directories or
                // step out of the Lng folder. Parts that fail are logged and return the empty
                // string.
                if (!IsPlainFileName(lng) || !IsPlainFileName(category))
                {
                    Logger.Error("Invalid string table requested: {0} / {1}", lng, category);
                    return string.Empty;
                }

                // Prepare path.
                var filenameAndPath = $"Lng\\{lng.Replace("-", "_")}\\{category}.json";
                // Dashes become underscores in the folder name: lng "en-US" with category "global"
                // reads Lng\en_US\global.json.
                return Helper.GetFileContentFromResource(filenameAndPath, true);

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return string.Empty;
        }

        private static bool IsPlainFileName(string name)
        {
            // Rejects null, empty, any character invalid in a file name (on Windows this includes
            // both slash characters), and the segments "." and "..".
            return !string.IsNullOrEmpty(name)
                   && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && name != "."
                   && name != "..";
        }

        public void ActivateView()
        {
            Browser.ExecuteScript("ActivateView");
        }

        public void SetProVersion(bool isPro)
        {
            // The flag reaches the page as the string "True" or "False", marked as a string
            // parameter.
            Browser.ExecuteScript("SetProVersion", isPro.ToString(), true);
        }

        public void SetLanguage(string lng)
        {
            Logger.Debug("ScriptApiBase:SetLanguage ");
            Browser.ExecuteScript("SetLanguage", lng, true);
        }

        public void SetToChroniumBrowser(bool useChromium)
        {
            ApplicationController.IsChromBrowser = useChromium;
        }

        public void SetScanOverService(bool overService)
        {
            // Changes the static flag, so scans and last-scan queries in all instances use the new
            // value until a new view's constructor sets it back to true.
            ScanOverService = overService;
        }

        public bool IsChromium()
        {
            return ApplicationController.IsChromBrowser;
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Called from pool threads and job callbacks, so the script call is marshalled through the
        /// browser's InvokeIfNecessary. An invalid browser is only logged at debug level and the
        /// call is still attempted. Exceptions raised during the call are logged and not passed on
        /// to the caller.
        /// </summary>
        public void CallJavascriptMethod(string methodName, string jsonizedParameter, bool paramIsString = false)
        {
            try
            {
                if (!Browser.IsValid)
                {
                    Logger.Debug("CallJavascriptMethod with params: {0}", methodName);
                }
                Browser.InvokeIfNecessary(() =>
                {

                    Browser.ExecuteScript(methodName, jsonizedParameter, paramIsString);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Same as the overload above, for script functions that take no parameter.
        /// </summary>
        public void CallJavascriptMethod(string methodName)
        {
            try
            {
                if (!Browser.IsValid)
                {
                    Logger.Debug("CallJavascriptMethod: {0}", methodName);
                }
                Browser.InvokeIfNecessary(() =>
                {

                    Browser.ExecuteScript(methodName);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void InAppAdShown()
        {
            // The timestamp is local time formatted with the current culture.
            Tracker.Instance.SendEventAsync(EventType.AppUpsellFree, new Dictionary<string, object>
            {
                {"Timestamp", DateTime.Now.ToString(CultureInfo.CurrentCulture)}
            });
        }

        public void NewBrowserWindows(string url, int option)
        {
            try
            {
                // Only a non-blank string that passes the IsUrl extension is opened; anything else
                // is logged.
                if (!string.IsNullOrWhiteSpace(url) && url.IsUrl())
                {
                    // Option above 0 sends the SendAarrrEvent and tracker events first, with
                    // Direct true only when option is 1, and the license type Paid for pro users
                    // and Free for others. Option 0 opens without tracking.
                    if (option > 0)
                    {
                        var licenseType = IsProVersion() ? LicenseTypes.Paid.ToString() : LicenseTypes.Free.ToString();
                        ApplicationController.Layer.SendAarrrEvent(
                        "FeatureUsed", "UpdateSoftwareRequest", new Dictionary<string, object>
                                                {
                                                    {"kind", "manual_url"},
                                                    {"software_count", 1}
                                                });

                        Tracker.Instance.SendEventAsync(EventType.SoftwareUpdateVendorClick, new Dictionary<string, object>
                                                                               {
                                                                                   {"Vendor Url Clicked", url},
                                                                                   {
                                                                                       "Timestamp",
                                                                                       DateTime.Now.ToString(CultureInfo.CurrentCulture)
                                                                                   },
                                                                                   {"Direct", option == 1},
                                                                                   {"LicenseType", licenseType}
                                                                               });

                    }
                    DisplayTimedNotification(EMessageType.Information, null, "global.tryOpenExternalUrl", null, 3000);
                    // Process.Start with a URL hands it to the shell's default handler. An
                    // exception is logged and shows no notice beyond the one above.
                    System.Diagnostics.Process.Start(url);
                }
                else
                {
                    Logger.Error("Invalid product url found. Unable to open it in browser");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }


        public void UpdateDiaryOnLink(string data)
        {
            try
            {
                // Parsed with ServiceStack.Text rather than ScriptSerializer. Malformed JSON is
                // logged and no diary entry is written.
                var product = ServiceStack.Text.JsonSerializer.DeserializeFromString<Product>(data);
                if (product != null)
                {
                    var diaryWriter = new DiaryWriter();
                    diaryWriter.AddProductLinkClicked(product.DisplayName, product.DisplayVersion, product.ProductDefaultUrl);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void OpenUpgradeLink()
        {
            // The notice is shown before the attempt. A false result from OpenUpgradeLink is only
            // logged.
            DisplayTimedNotification(EMessageType.Information, null, "global.tryOpenExternalUrl", null, 3000);
            if (!ApplicationController.Layer.OpenUpgradeLink())
            {
                Logger.Error("Error opening upgrade link");
            }
        }


        #endregion

        #region DragDrop Helper Methods

        public void MouseDownEvent()
        {
            // After the controller moves the window, the page's endMove runs and focus returns to
            // the browser on the UI thread. The cast below needs the browser object to be a
            // WinForms Control and throws otherwise.
            ApplicationController?.MoveMe();

            Browser.ExecuteScript("endMove");

            Browser.InvokeIfNecessary(() =>
            {
                ((Control)Browser).Focus();
            });

        }

        public void MouseResizeEvent()
        {
            ApplicationController?.ResizeMe();
        }

        public void OnMouseDownEvent(int offsetX, int offsetY)
        {
            // Offsets from the page go to the controller unchanged; without a controller, this and
            // the two handlers below do nothing.
            ApplicationController?.StartResizing(offsetX, offsetY);
        }
        public void OnMouseUpEvent(int offsetX, int offsetY)
        {
            ApplicationController?.StopResizing(offsetX, offsetY);
        }

        public void OnMouseMoveEvent(int offsetX, int offsetY)
        {
            ApplicationController?.MoveControl(offsetX, offsetY);
        }

        #endregion

        #region Helper methods called by external on the JS side.

        /// <summary>
        /// Returns default the JSon version of the string table for javascript access
        /// when there is no translation for the current language. 
        /// </summary>
        /// <param name="pageid">Current page identifier</param>
        /// <returns>Default string table for the page in the current language.</returns>
        public string GetDefaultStringTable(string pageid = "global")
        {
            // Uses the "default" language folder, so the page table is merged with the default
            // global table.
            return GetStringTable("default", pageid);
        }

        /// <summary>
        /// Returns the JSon version of the string table for javascript access.
        /// </summary>
        /// <param name="lng">Currently used language.</param>
        /// <param name="pageid">Current page identifier</param>
        /// <returns>String table for the page in the given language.</returns>
        public string GetStringTable(string lng, string pageid = "global")
        {
            // Local table (page)
            string output = string.Empty;
            try
            {
                // If the page table is missing or empty, the result is empty even when the
                // language has a global table.
                var json = GetCoreStringTableAsJson(lng, pageid);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // MergeStringTable appends the global entries of the same language after the
                    // page entries and keeps duplicates, so the serialized list holds the page
                    // strings first. Any exception is logged and returns the empty string.
                    var page = ScriptSerializer.Deserialize<StringTableData>(json);

                    // Add global data.
                    MergeStringTable(page, lng, "global");
                    output = ScriptSerializer.Serialize(page);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return output;
        }

        /// <summary>
        /// Resets the current language. In fact everthing must be initialized new incl. the
        /// string tables.
        /// </summary>
        internal static void ResetCurrentLanguage()
        {
            // The default table stays loaded. The next construction recalculates the language and
            // reloads only the current table; until then GetCurrentGlobalStringTranslation falls
            // back to the default table for every id.
            CurrentLanguage = null;
            currentGlobalTable = null;
        }

        public void RefreshView()
        {
            Browser.ExecuteScript("RefreshView");
        }

        public string GetCurrentLanguage()
        {
            return CurrentLanguage;
        }

        public void SetGlobalProperty(string name, object value)
        {
            // Sends a {Name, Value} object as JSON to the page's setGlobalProperty; Value has to
            // be serializable by JavaScriptSerializer.
            var nameValue = new ResultEntities.NameValue { Name = name, Value = value };
            var jsonized = ScriptSerializer.Serialize(nameValue);
            Browser.ExecuteScript("setGlobalProperty", jsonized, true);
        }

        public void DistributeGlobalProperty(string name, object value)
        {
            // Sets the property on this instance's page only, the same as SetGlobalProperty.
            SetGlobalProperty(name, value);
        }

        /// <summary>
        /// Executes an action and passes back the action arguments. The delegate "ActionCompleted" is only
        /// passed in the ScriptApiHml class, where browser controls are available. In other cases we pass
        /// this to the script api below - to catch the action.
        ///
        /// The Main View is registered for Action. Script handling self update request on the active view (if available) .
        ///
        /// </summary>
        /// <param name="action">Parameters identifying the current action.</param>
        public void SendActionEvent(UiActionEventArgs action)
        {
            // ActionCompleted calls script api below (=HandleActionExtension/HandleAction)
            // and also the main window registered delegate: OnaAtionCompleted
            // which forwards the events, fired in addional controls (outside from main view)
            if (ActionCompleted != null)
            {
                // Subscribers run synchronously here and finish before SendActionEvent returns.
                ActionCompleted(this, action);
            }
            else
            {
                //In PopUpWindows the ActionCompleted is not set
                string productNameAndArchitecture = string.Empty;
                if (action.Product != null)
                {
                    productNameAndArchitecture = action.Product.NameAndArchitecture;
                }
                Logger.Debug("****** ActionCompleted == null action:{0} Product.NameAndArchitecture:{1}", action.Action.ToString(), productNameAndArchitecture);
            }
            
        }

        public string ChangeProductAsync(Product product, EProductModficationType type)
        {
            // ChangeBegin goes out before the job is requested. The notice resource is chosen by
            // type, and any other type keeps an empty resource id.
            SendActionEvent(new UiActionEventArgs(EuiActionName.ChangeBegin));
            EMessageType messageType = EMessageType.Information;
            var resourceId = string.Empty;
            // The notice stays visible for 6 seconds.
            int time = 6000;
            switch (type)
            {
                case EProductModficationType.Deinstallation:
                    resourceId = "global.rescanAfterDeinstallation";
                    break;
                case EProductModficationType.Repair:
                    resourceId = "global.rescanAfterRepair";
                    break;
                case EProductModficationType.Modification:
                    resourceId = "global.rescanAfterModify";
                    break;
            }
            DisplayTimedNotification(messageType, null, resourceId, null, time);

            var result = ApplicationController.Layer.ChangeProductAsync(null, false, product, type);
            // When the job ends, Finished maps to Updated, Cancelled to Cancelled and every other
            // state to Abort. The job type from the state then picks the message in the virtual
            // ProductChanged overload.
            result.Completed += (sender, args)
                => ProductChanged(
                        args.State.StateValue == (int)EJobState.Finished ? EProductChangeState.Updated
                            : args.State.StateValue == (int)EJobState.Cancelled ? EProductChangeState.Cancelled : EProductChangeState.Abort,
                        args.State.ErrorMessage, (EJobType)args.State.CurrentJobTypeValue);

            // Always the empty string; the outcome arrives later through Completed.
            return string.Empty;
        }

        /// <summary>
        /// Displays an overlay notification on the JS side.
        /// </summary>
        public void DisplayOverlayNotification(EMessageType type, string title, string text = null, string button = null)
        {
            // Unlike timed notifications, the title and button are sent as the text given, not as
            // resource ids.
            var notification = new ResultEntities.OverlayNotification() { Type = type, Title = title, Text = text, Button = button };
            var jsonized = ScriptSerializer.Serialize(notification);
            this.CallJavascriptMethod("ExternalDisplayOverlayNotification", jsonized, false);
        }

        /// <summary>
        /// Displays the text on the JS side in a notification box. This takes javascript
        /// notifications, as well managed notifications, like "software installation successfull" as they
        /// are signaled by managed Jobs - In opposite to OverlayNotification, which addresses errors.
        /// </summary>
        /// <param name="type">Type of message to display, since this is widly in use. Strig needs an update.</param>
        /// <param name="text">The text to display. Shouldbe _null to translate Ressources</param>
        /// <param name="resourceId">Id of the resource, containing the string for the text to display</param>
        /// <param name="uniqueId">Unical identifier of the notification to prevent recursion, don't use twice in the app.</param>
        public void DisplayTimedNotification(EMessageType type, string text, string resourceId, string uniqueId, int timeInMSec = 4000)
        {
            // -1 and 0 are special times: -1 becomes the 4000 ms default and 0 becomes 180000 ms,
            // three minutes. Any other value, negatives included, is sent unchanged. Text and
            // ResourceId are both forwarded; callers pass one of them and null for the other.
            if (timeInMSec == -1)
            {
                timeInMSec = 4000;
            }
            if (timeInMSec == 0)
            {
                timeInMSec = 180000; //=3Minuten
            }

            var notification = new ResultEntities.TimedNotification() { Type = type, Text = text, ResourceId = resourceId, UniqueId = uniqueId, Time = timeInMSec };
            var jsonized = ScriptSerializer.Serialize(notification);
            this.CallJavascriptMethod("ExternalDisplayTimedText", jsonized, false);
        }

        public void RegsiterDownloadNotifications(TypedJobContext<IEnumerable<ProductInstallInfo>> callback)
        {
            // Every state change of a download job is reported as DownloadAndInstallAbort, and
            // every completion as DownloadAndInstallDone, whatever the job type.
            callback.StateChanged += (sender, args) => SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallAbort, args));
            callback.Completed += (sender, args) => SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallDone, args));
        }

        public void RegisterUpdateNotifications(TypedJobContext<IEnumerable<ProductInstallInfo>> callback)
        {
            // Events are mapped by the job type in the state. DownloadAndInstall changes and
            // completions become Abort and Done. For Install, a change with CurrentCount 0 is
            // UpdateFailed, any other count is UpdateAbort, and completion is UpdateDone. Events
            // of other job types are dropped.
            callback.StateChanged += (sender, args) =>
            {
                if (args.State.CurrentJobTypeValue == (int)EJobType.DownloadAndInstall)
                {
                    SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallAbort, args));
                }
                else if (args.State.CurrentJobTypeValue == (int)EJobType.Install)
                {
                    SendActionEvent(args.State.CurrentCount == 0
                        ? new UiActionEventArgs(EuiActionName.UpdateFailed, args)
                        : new UiActionEventArgs(EuiActionName.UpdateAbort, args));
                }
            };
            callback.Completed += (sender, args) =>
            {
                if (args.State.CurrentJobTypeValue == (int)EJobType.DownloadAndInstall)
                {
                    SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallDone, args));
                }
                else if (args.State.CurrentJobTypeValue == (int)EJobType.Install)
                {
                    SendActionEvent(new UiActionEventArgs(EuiActionName.UpdateDone, args));
                }
            };
        }

        #endregion

        #region javascript notification handling

        public void DownloadAllClicked(int count)
        {
            // Tracking only; the count is sent as given.
            Tracker.Instance.SendEventAsync(EventType.SoftwareDownloadAll, new Dictionary<string, object>
                                                                    {
                                                                        { "Outdated Software", count},

                                                                        {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }

                                                                    });

        }

        public void UpdateAllClicked(int count)
        {
            Tracker.Instance.SendEventAsync(EventType.SoftwareUpdateAll, new Dictionary<string, object>
                                                                           {
                                                                               { "Outdated Software", count },
                                                                               {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
                                                                           });
        }

        public void ScanDriverClicked()
        {
            // Sent with no properties.
            Tracker.Instance.SendEventAsync(EventType.DriverScanClicked, null);
        }

        public void ScanDriverDone(int uptodateCount, int outdatedCount)
        {
            // Reports the scan twice: the outdated count to the layer's SendAarrrEvent, and both
            // counts with the license type to the tracker.
            ApplicationController.Layer.SendAarrrEvent(
                        "FeatureUsed", "ScanDrivers", new Dictionary<string, object>
                                                {
                                                    {"outdated_drivers_found", outdatedCount}
                                                });
            // Notify Mixpanel of SE
            Tracker.Instance.SendEventAsync(EventType.DriverScanDone, new Dictionary<string, object>
                                                                       {
                                                                           { "Uptodate", uptodateCount },
                                                                           { "Outdated", outdatedCount },
                                                                        {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
                                                                       });
        }

        public void UpdateDriverClicked(int count, bool all)
        {
            // With all set, the given count is sent as update_all. A single update always reports
            // 1 to the layer, while the tracker event below gets count as passed.
            if (all)
            {
                ApplicationController.Layer.SendAarrrEvent(
                        "FeatureUsed", "UpdateDriversRequest", new Dictionary<string, object>
                                                {
                                                    {"kind", "update_all"},
                                                    {"drivers_count", count}
                                                });
            }
            else
            {
                ApplicationController.Layer.SendAarrrEvent(
                        "FeatureUsed", "UpdateDriversRequest", new Dictionary<string, object>
                                                {
                                                    {"kind", "update"},
                                                    {"drivers_count", 1}
                                                });
            }
            
			Tracker.Instance.SendEventAsync(EventType.DriverClickUpdateClicked, new Dictionary<string, object>
            {
                { "Outdated driver", count },
                { "All", all },
                {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
            });
        }

        public bool IsProVersion()
        {
            // Reads the controller's IsPro; the free-version checks in the command methods go
            // through this method or the same property.
            return ApplicationController.IsPro;
        }
        #endregion

        public void NewViewSelected(string viewName)
        {
            // The ad view is disabled only while the view named freeToPaidState is selected; any
            // other view name enables it again.
            if (viewName == "freeToPaidState")
            {
                ApplicationController.TempDisableAdView(true);
            }
            else
            {
                ApplicationController.TempDisableAdView(false);
            }
        }

        public void SendProductUpdateAllCommand(string jsonizedParameter)
        {
            // Runs on a pool thread. The update-all click is tracked for every user, but only pro
            // users go on to update, and blank input does nothing more.
            Task.Factory.StartNew(() =>
            {
                Tracker.Instance.SendEventAsync(EventType.SoftwareUpdateAll, new Dictionary<string, object>
                                                                        {
                                                                            {"Update all clicked", string.Empty},
                                                                            {"LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
                                                                        });

                if (!IsProVersion())
                {
                    return;
                }
                else if (!string.IsNullOrWhiteSpace(jsonizedParameter))
                {
                    // The page sends an array of products, and one job is created for each, so n
                    // products start n independent jobs.
                    var products = ScriptSerializer.Deserialize<Product[]>(jsonizedParameter);
                    ApplicationController.Layer.SendAarrrEvent(
                        "FeatureUsed", "UpdateSoftwareRequest", new Dictionary<string, object>
                                                {
                                                    {"kind", "update_all"},
                                                    {"software_count", products.Count()}
                                                });

                    foreach (var product in products)
                    {
                        this.SendActionEvent(new UiActionEventArgs(EuiActionName.UpdateBegin, product));
                        // A product whose job is not created is skipped silently, after
                        // UpdateBegin was already sent for it.
                        var result = ApplicationController.Layer.DownloadProductAndInstallAsync(null, true, product);
                        if (result != null)
                        {
                            // Handlers are attached before StartJob, and DownloadAndInstallBegin
                            // is sent only for jobs that were created.
                            RegisterUpdateNotifications(result);
                            result.StartJob();
                            SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallBegin, product));
                        }
                    }
                }

            });
        }

        public void SendProductUpdateAllDriverCommand(string jsonizedParameter)
        {
            Task.Factory.StartNew(() =>
            {
                // All drivers go to the layer as one job, unlike software updates, which get one
                // job each. The completion handler notifies and sends the result only on a
                // successful end with a DriverUpdateResultInfo; otherwise the page hears nothing.
                if (!string.IsNullOrWhiteSpace(jsonizedParameter))
                {
                    var drivers = ScriptSerializer.Deserialize<Product[]>(jsonizedParameter);
                    this.DisplayTimedNotification(EMessageType.Information, GetCurrentGlobalStringTranslation("driver.notification.beginUpdateAll"), null, null, 4000);
                    UpdateDriverClicked(drivers.Length, true);

                    var result = ApplicationController.Layer.UpdateDriversAsync(null, true, drivers.ToList(),true);
                    result.Completed += (sender, args) =>
                    {
                        DriverUpdateResultInfo updateResult = args.Result as DriverUpdateResultInfo;
                        if (args.State.SuccessfullEnd() && updateResult != null)
                        {
                            var info = ScriptSerializer.Serialize(updateResult);
                            this.DisplayTimedNotification(EMessageType.Information, GetCurrentGlobalStringTranslation("driver.notification.endUpdateAll"), null, null, 4000);
                            CallJavascriptMethod("ExternalDriverUpdateFinished", info, false);
                        }
                    };
                }
            });
        }

        public void SendProductCommand(string cmd, string jsonizedParameter)
        {
            // For a free, enabled instance and the update command, the feature flag is read and
            // the updateable-app counter decreased on the calling thread, before the task starts,
            // even if the task returns early later.
            bool isUpdateFeatureEnabled = false;
            if (!IsProVersion() && !Disabled && cmd=="update")
            {
                //Enable the update feature true or false
                isUpdateFeatureEnabled = IsUpdateFeatureEnabled(null);

                //To decrease the update count within the local application.
                DecreaseUpdateableApplicationsCount();
            }

            // The rest runs on a pool thread, so Disabled is checked again there. A product that
            // parses to null ends the command.
            Task.Factory.StartNew(() =>
            {
                if (Disabled)
                {
                    return;
                }

                var product = this.ScriptSerializer.Deserialize<Product>(jsonizedParameter);
                if (product == null)
                {
                    return;
                }

                // init to emptry string
                string newProductGuid = String.Empty;

                // Commands are exact, case-sensitive strings; an unknown command does nothing
                // after parsing.
                switch (cmd)
                {
                    case "download":
                        // download: tracked, then the download job is created, its events
                        // registered and the job started. A null job shows a 4-second general
                        // error.
                        Tracker.Instance.SendEventAsync(EventType.SoftwareDownloadClicked, this.GetMixpanelProductInfo(product));

                        var result = this.ApplicationController.Layer.DownloadProductAsync(null, true, product);
                        if (result != null)
                        {
                            this.RegsiterDownloadNotifications(result);
                            result.StartJob();
                            SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallBegin, product));
                        }
                        else
                        {
                            DisplayTimedNotification(EMessageType.Error, null, "global.error.General", null, 4000);
                        }
                        break;
                    case "updateDriver":
                        
                        // updateDriver is the single-driver form of the update-all path. Success
                        // needs a successful end and at least one device id in the result;
                        // otherwise the page gets an error notice and
                        // ExternalDriverUpdateFinishedWithError.
                        this.DisplayTimedNotification(EMessageType.Information, GetCurrentGlobalStringTranslation("driver.notification.beginUpdate"), null, null, 4000);
                        
                        // Mixpanel - update driver perform by user individually
                        this.UpdateDriverClicked(1, false);

                        var driverUpdateJob = this.ApplicationController.Layer.UpdateDriversAsync(null, true, new List<Product> { product }, true);
                        driverUpdateJob.Completed += (sender, args) =>
                        {
                            DriverUpdateResultInfo updateResult = args.Result as DriverUpdateResultInfo;
                            if (args.State.SuccessfullEnd() && updateResult?.DeviceIds != null && updateResult.DeviceIds.Length > 0)
                            {
                                var info = ScriptSerializer.Serialize(updateResult);
                                this.DisplayTimedNotification(EMessageType.Information, GetCurrentGlobalStringTranslation("driver.notification.endUpdate"), null, null, 4000);
                                CallJavascriptMethod("ExternalDriverUpdateFinished", info, false);
                            }
                            else
                            {
                                this.DisplayTimedNotification(EMessageType.Error, GetCurrentGlobalStringTranslation("driver.notification.updateError"), null, null, 4000);
                                CallJavascriptMethod("ExternalDriverUpdateFinishedWithError");
                            }

                        };
                        break;
                    case "update":

                        //Mixpanel - To detect which type of software are updated and what are the product i'd.
                        this.ApplicationController.Layer.SendAarrrEvent(
                                                    "FeatureUsed", "UpdateSoftwareRequest", new Dictionary<string, object>
                                                    {
                                                    {"kind", "update"},
                                                    {"software_count", 1}
                                                    });
                        // update: both tracking calls are sent before the free-version check, so
                        // the click is counted even when the update is not started.
                        Tracker.Instance.SendEventAsync(EventType.SoftwareClickUpdateClicked, this.GetMixpanelProductInfo(product));

                        //check if we are in free version... if free version check if the flag of the update feature is enabled.
                        if (!IsProVersion() && !isUpdateFeatureEnabled)
                        {
                            return;
                        }

                        // Reached by pro users, or by free users whose flag, read before the task,
                        // was true.
                        SendActionEvent(new UiActionEventArgs(EuiActionName.UpdateBegin, product));

                        var resultupdate = this.ApplicationController.Layer.DownloadProductAndInstallAsync(null, true, product);
                        if (resultupdate != null)
                        {
                            this.RegisterUpdateNotifications(resultupdate);
                            resultupdate.StartJob();
                            SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallBegin, product));
                            // The job id is kept so the page can be told below when it differs
                            // from the product's Guid.
                            newProductGuid = resultupdate.JobId;
                        }
                        else
                        {
                            DisplayTimedNotification(EMessageType.Error, null, "global.error.General", null, 8000);
                        }
                        break;
                    case "install":
                        Tracker.Instance.SendEventAsync(EventType.SoftwareInstallClicked, this.GetMixpanelProductInfo(product));

                        // install: the page is told to put this product into action state 8 before
                        // the controller starts the install.
                        CallJavascriptMethod("ExternalSetProductActionState",
                            string.Format("{{\"id\":\"{0}\",\"state\":8 }}", product.UniqueId));

                        // The install result only decides whether an UpdateAbort action carrying
                        // the product is sent.
                        var installStarted = this.ApplicationController.InstallProductAsync(true, product);
                        if (installStarted)
                        {
                            // Send a UI Event.
                            SendActionEvent(new UiActionEventArgs(EuiActionName.UpdateAbort, null, product));
                        }
                        break;

                    case "cancel":
                        // Job identified by product. After delegation, we don't know anymore, which job type has been used.
                        ApplicationController.Layer.Cancel(EJobType.Download, product);
                        if (!this.ApplicationController.IsPro)
                        {
                            this.ApplicationController.Layer.IncreaseUpdateableAppCounter();
                        }
                        break;
                    // The literal command "default" is handled the same as remove.
                    case "default":
                    case "remove":
                        // Diary entries are written only for products not marked as user
                        // installations; the change itself runs in both cases.
                        if (!product.UserInstallation)
                        {
                            this.ApplicationController.DiaryWriter.AddProductUninstallTriggeredEntry(
                                product.DisplayName,
                                product.DisplayVersion,
                                product.NameAndArchitecture);
                        }

                        this.ChangeProductAsync(product, EProductModficationType.Deinstallation);
                        break;

                    case "modify":
                        if (!product.UserInstallation)
                        {
                            this.ApplicationController.DiaryWriter.AddProductModifyTriggeredEntry(
                                product.DisplayName,
                                product.DisplayVersion,
                                product.NameAndArchitecture);
                        }

                        ChangeProductAsync(product, EProductModficationType.Modification);
                        break;

                    case "repair":
                        if (!product.UserInstallation)
                        {
                            this.ApplicationController.DiaryWriter.AddProductRepairTriggeredEntry(
                                product.DisplayName,
                                product.DisplayVersion,
                                product.NameAndArchitecture);
                        }

                        ChangeProductAsync(product, EProductModficationType.Repair);
                        break;
                }

                // if jquery needs an updated Guid the content is not empty and has
                // to be returned ... encoded in JSON
                if (!string.IsNullOrWhiteSpace(newProductGuid) && !newProductGuid.Equals(product.Guid))
                {
                    // Single-quoted text carrying both ids. Example: product Guid A and job id B
                    // send {'OldGuid':'A','NewGuid':'B'}.
                    string guidChange = $"{{'OldGuid':'{product.Guid}','NewGuid':'{newProductGuid}'}}";
                    CallJavascriptMethod("ExternalUpdateProductGuid", guidChange, false);
                }
            });
        }

        #region resultHandler(mainapi)

        /// <summary>
        /// Can be overridden in sub classes.
        /// </summary>
        /// <param name="generalMessage">Infos about the message to show.</param>
        public virtual void GeneralMessage(GeneralMessageArg generalMessage)
        {
            // Two messages get a resource id whatever their type, while notification-type messages
            // are mapped below to their own notices. Only an id set by this first switch reaches
            // the final display.
            string message = null;
            switch (generalMessage.Message)
            {
                case EMessage.UnknownApplicationInfo:
                    message = "global.error.unsupportedUpdatableApplication";
                    break;
                case EMessage.CriticalConfigurationError:
                    message = "global.error.description.missingConfiguration";
                    break;
            }

            if (generalMessage.MessageType == EMessageType.Notification)
            {
                switch (generalMessage.Message)
                {
                    case EMessage.SettingSaved:
                        // Time 0 keeps these setting results visible for three minutes.
                        DisplayTimedNotification(EMessageType.Information, null, "setting.updateResult.ok", null, 0);
                        break;
                    case EMessage.SettingSaveFailedNoUploadTarget:
                        DisplayTimedNotification(EMessageType.Error, null, "setting.updateResult.globalError", null, 0);
                        break;
                    case EMessage.SettingSaveFailedNeedReStart:
                        CallJavascriptMethod("ExternalRequestForCloseForSelfUpdate");
                        break;
                    case EMessage.DownloadUpdateForLauncherStarted:
                        DisplayTimedNotification(EMessageType.Information, null, "setting.updateResult.downloadStarted", null, 4000);
                        break;
                    case EMessage.DownloadUpdateForLauncherCompleted:
                        DisplayTimedNotification(EMessageType.Information, null, "setting.updateResult.downloadCompleted", null, 4000);
                        break;
                    case EMessage.DownloadUpdateForLauncherFailed:
                        DisplayTimedNotification(EMessageType.Error, null, "setting.updateResult.downloadAborted", null, 4000);
                        break;
                    case EMessage.ReportJobIdFailed:
                        DisplayTimedNotification(EMessageType.Error, null, "settings.save.saveFailed", null, 4000);
                        break;
                }

            }
            if (message != null)
            {
                var messageText = GetCurrentGlobalStringTranslation(message);
                // The critical configuration error stays for three minutes (time 0) and the other
                // message uses the 4-second default (-1). The translated text is sent, not the id.
                DisplayTimedNotification(generalMessage.MessageType, messageText, null, null, (generalMessage.Message == EMessage.CriticalConfigurationError ? 0 : -1));
            }
        }

        public virtual void DisableApplication()
        {
            // Makes SendProductCommand ignore all further commands; nothing in this class clears
            // the flag again.
            Disabled = true;
        }

        public virtual void ProductChanged(ProductEventArg productChanges)
        {
            // ChangeState is tested as flags: any state sharing a bit with Installed takes this
            // branch, and all other states are turned into notifications by the overload below.
            if ((productChanges.ChangeState & EProductChangeState.Installed) > 0)
            {
                Logger.Info("Change {0} on {1} in {2} detected",
                    productChanges.ChangeState.ToString(),
                    productChanges.UniqueId,
                    this.PageId);
                // Only UpdatedAndInstalled on the applications or overview page updates the
                // product row. The icon is inlined as a base64 PNG data URL for the page.
                if ((productChanges.ChangeState == EProductChangeState.UpdatedAndInstalled)
                    && ((string.CompareOrdinal("applications", PageId) == 0) || (string.CompareOrdinal("overview", PageId) == 0)))
                {
                    productChanges.NewProduct.ProductIconBinary = GetImageAsBase64ByteArray(productChanges.NewProduct.ProductIcon);
                    productChanges.NewProduct.DisplayName = productChanges.NewProduct.DisplayName;

                    var jsonizedProduct = ScriptSerializer.Serialize(productChanges.NewProduct);
                    // Builds {"id":..., "newProduct":...} by hand around the serialized product.
                    var jsonizedParameter = $"{{\"id\":\"{productChanges.UniqueId}\",\"newProduct\":{jsonizedProduct} }}";
                    CallJavascriptMethod("ExternalSetProductUptodate", jsonizedParameter);
                }
            }
            else
            {
                this.ProductChanged(productChanges.ChangeState, productChanges.Error, productChanges.Type);
            }
        }

        /// <summary>
        /// Can be overridden in sub classes.
        /// </summary>
        /// <param name="productChangeState">State indicator for the job.</param>
        /// <param name="errorText">Possible error description.</param>
        /// <param name="productChangesType">Job type.</param>
        /// <remarks>
        /// This method converts a product change state into an end user viewable
        /// notification. Notifications added here need to be visible in the UI. Only GeneralMessages are
        /// passed on the require display on the main view.
        /// </remarks>
        public virtual void ProductChanged(
            EProductChangeState productChangeState,
            string errorText,
            EJobType productChangesType)
        {
            // Succeeded means exactly Updated. Cancelled gives a warning and every other state,
            // RebootRequired and Abort included, an error, unless a case below changes the type.
            var succeeded = productChangeState == EProductChangeState.Updated;
            var abortIndicator = productChangeState == EProductChangeState.Cancelled;
            var type = EMessageType.Information;
            var overlay = false;
            if (abortIndicator)
            {
                type = EMessageType.Warning;
            }
            else if (!succeeded)
            {
                type = EMessageType.Error;
            }

            string resourceId = null;
            string resourceIdTitle=null;
            string resourceIdButton = null;

            switch (productChangesType)
            {
                // Install is the only type with a success message and the only one with an
                // overlay: RebootRequired shows a warning overlay with a title and an OK button.
                case EJobType.Install:
                    if (succeeded)
                    {
                        resourceId = "global.info.installSuccesfull";
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.installAborted";
                    }
                    else if (productChangeState == EProductChangeState.RebootRequired)
                    {
                        type = EMessageType.Warning;
                        overlay = true;
                        resourceId = "global.rebootRequiredMessage";
                        resourceIdTitle = "global.rebootRequired";
                        resourceIdButton = "global.button.ok";
                    }
                    else
                    {
                        resourceId = "global.error.installError";
                    }
                    break;

                case EJobType.Modification:
                    // For the remaining types success shows nothing, because resourceId stays
                    // null.
                    if (succeeded)
                    {
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.modificationAborted";
                    }
                    else
                    {
                        resourceId = "global.error.modifyError";
                    }
                    break;

                case EJobType.Change:

                    if (succeeded)
                    {
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.operationAborted";
                    }
                    else
                    {
                        resourceId = "global.error.changeError";
                    }

                    break;

                case EJobType.Deinstallation:
                    if (succeeded)
                    {
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.deinstallationAborted";
                    }
                    else
                    {
                        //check for reboot
                        if (errorText == "RebootRequiredSuccessError")
                        {
                            // A deinstallation whose error text is exactly
                            // RebootRequiredSuccessError is reported as a reboot warning, not as
                            // an uninstall error. Example: state Abort, type Deinstallation and
                            // that text give a Warning with global.warning.rebootrequired.
                            type = EMessageType.Warning;
                            resourceId = "global.warning.rebootrequired";
                        }
                        else
                        {
                            resourceId = "global.error.uninstallError";
                        }
                    }
                    break;

                case EJobType.Repair:

                    if (succeeded)
                    {
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.repairAborted";
                    }
                    else
                    {
                        resourceId = "global.error.repairError";
                    }

                    break;

                default:
                    
                    if (succeeded)
                    {
                    }
                    else if (abortIndicator)
                    {
                        resourceId = "global.operationAborted";
                    }
                    else
                    {
                        resourceId = "global.error.changeError";
                    }

                    break;
            }

            // Without a resource id, as after a successful modification, no notification is shown.
            if (resourceId != null)
            {
                var messageText = GetCurrentGlobalStringTranslation(resourceId);

                if (overlay)
                {
                    var overlayTitle = GetCurrentGlobalStringTranslation(resourceIdTitle);
                    var overlayButton = GetCurrentGlobalStringTranslation(resourceIdButton);
                    DisplayOverlayNotification(type, overlayTitle, messageText, overlayButton);
                }
                else
                {
                    DisplayTimedNotification(type, messageText, null, null, 4000);
                }
            }
        }

        /// <summary>
        /// Can be overridden in sub classes.
        /// </summary>
        /// <param name="notification">Notifications on failed connections, shall be displayed to user .</param>
        public virtual void ShowNotification(NotificationObject notification)
        {
            string resource = null;
            switch (notification.Message)
            {
                case EMessage.CLConNotificationNetworkAccessDenied:
                    resource = "global.error.noConnection";
                    break;
                case EMessage.CLConNotificationConnectionTimedOut:
                    resource = "global.connectionTimeout";
                    break;
                case EMessage.CLConNotificationExecutionTimedOut:
                    resource = "global.executionTimeout";
                    break;
            }

            if (resource != null)
            {
                // Only the three connection messages produce a notice; the translation is
                // formatted with the fixed arguments "Launcher" and 23 for its placeholders.
                var messageText = GetCurrentGlobalStringTranslation(resource, "Launcher", 23);
                DisplayTimedNotification(notification.Type, messageText, null, null, 4000);
            }
        }

        #endregion

        #region IDisposable Methods
        public void Dispose()
        {
            // Calls the virtual overload, then tells the GC to skip finalization for this
            // instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region private methods

        public void TimerTick()
        {
            // Forwards to the virtual TimerEvent, which does nothing in this class.
            TimerEvent();
        }

        /// <summary>
        /// Merges the string tables - main (page) into source (local).
        /// </summary>
        /// <param name="source">Strintable that is modified.</param>
        /// <param name="lng">Identifier of the language.</param>
        /// <param name="pageId">Identifier of the page.</param>
        /// <returns> True in case of success.</returns>
        internal bool MergeStringTable(StringTableData source, string lng, string pageId)
        {
            // Appends the secondary table's items to source, keeping duplicates of existing ids
            // after the originals. A missing or empty secondary file returns false and leaves
            // source unchanged. source.StringTable must not be null.
            var json = GetCoreStringTableAsJson(lng, pageId);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var secondary = ScriptSerializer.Deserialize<StringTableData>(json);
                if (secondary != null)
                {
                    source.StringTable.AddRange(secondary.StringTable);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Implementation of the ActionCompleted.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="actionArgs">Action Parameter.</param>
        /// <remarks>
        /// Precondition is that this method belongs to a script api which is created so that
        /// events raised at the external windows reenter this script api. If we have a
        /// main html view callling another html view, there is no such common script api.
        /// </remarks>
        internal void OnRegisterForAction(object sender, UiActionEventArgs actionArgs)
        {
            // Subclass handling runs first, then the shared scan-begin and scan-done handling.
            HandleActionExtension(sender, actionArgs);
            HandleAction(sender, actionArgs);
        }

        protected virtual void TimerEvent()
        {

        }

        /// <summary>
        /// Implemented in sub-classes
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="actionArgs">Action Parameter.</param>
        protected virtual void HandleActionExtension(object sender, UiActionEventArgs actionArgs)
        {

        }

        protected void SetCurrentGlobalLanguageTable(string lng = "default")
        {
            // Only the literal "default" fills the default table, and any other value fills the
            // current one; both read the global table from that language folder.
            if (lng == "default")
            {
                var json = GetCoreStringTableAsJson(lng, "global");
                defaultGlobalTable = ScriptSerializer.Deserialize<StringTableData>(json);
            }
            else
            {
                var json = GetCoreStringTableAsJson(lng, "global");
                currentGlobalTable = ScriptSerializer.Deserialize<StringTableData>(json);
            }
        }
        #region IDisposable Support
        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
            }
            disposed = true;
        }

        #endregion


        protected void HandleAction(object sender, UiActionEventArgs actionArgs)
        {
            switch (actionArgs.Action)
            {
                case EuiActionName.ScanBegin:

                    // ScanBegin forwards the sending view's page id as a string, and is dropped
                    // when the sender is not a ScriptApiBase. ScanDone is forwarded without a
                    // parameter, and other actions are left to HandleActionExtension.
                    ScriptApiBase api = sender as ScriptApiBase;
                    if (api != null)
                    {
                        this.CallJavascriptMethod("ExternalScanStarted", api.PageId, true);
                    }

                    break;

                case EuiActionName.ScanDone:

                    this.CallJavascriptMethod("ExternalScanCompleted");

                    break;
            }
        }

        protected string GetImageAsBase64ByteArray(string imagepath)
        {
            // A path that already is a PNG data URL, matched by its prefix, is returned unchanged.
            if (!string.IsNullOrWhiteSpace(imagepath) && imagepath.StartsWith("data:image/png;base64,", StringComparison.CurrentCulture))
            {
                return imagepath;
            }
            else
            {
                // Anything else is loaded as an image. If that gives null, the static fallback
                // icon is used, and if that is null too the result is the empty string.
                var image = Dalrotia.SoftwareUpdater.Core.Utils.Helper.GetImageSourceFromPath(imagepath);
                if (image == null && fallbackImage != null)
                {
                    image = fallbackImage;
                }

                if (image != null)
                {
                    // Prevent access of same image in different threads (caching).
                    string retval;
                    // The static lock makes encodings on different threads run one after another,
                    // since several callers can encode the same fallbackImage instance.
                    lock (LockObject)
                    {
                        using (var ms = new MemoryStream())
                        {
                            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            retval = System.Convert.ToBase64String(ms.ToArray());
                        }
                    }

                    return "data:image/png;base64," + retval;
                }
                else return string.Empty;
            }
        }

        protected string PrepareAndSerializeListForClient(List<Product> list, string[] autoUpdateList = null)
        {
            // A null list returns the empty string.
            if (list == null)
            {
                return string.Empty;
            }
            foreach (var product in list)
            {
                // Every product is reset first, so CanAutoUpdate ends true only for Guids in
                // autoUpdateList. Example: list A, B, C with autoUpdateList B leaves only B true.
                // The products are changed in place.
                product.CanAutoUpdate = false;
                if (autoUpdateList != null)
                {
                    if (autoUpdateList.Contains(product.Guid))
                    {
                        product.CanAutoUpdate = true;
                    }
                }
            }
            return ScriptSerializer.Serialize(list.ToArray());
        }

        private Dictionary<string, object> GetMixpanelProductInfo(Product product)
        {
            // A null product gives null properties to the tracker call.
            if (product == null)
            {
                return null;
            }

            return new Dictionary<string, object>
                       {
                           {"Product Latest Version", product.LatestProductVersion},
                           {"Product", product.UniqueId},
                           {"Product ID", product.ProductIdDalrotia}
                       };
        }

        public bool IsUpdateFeatureEnabled(string programNameJsonedString)
        {
            Product product = null;

            // A null argument asks the layer with a null program name; otherwise the JSON is
            // parsed as a Product and only its ProgramName is used.
            if (programNameJsonedString != null)
            {
                product = ScriptSerializer.Deserialize<Product>(programNameJsonedString);
            }

            return ApplicationController.Layer.IsUpdateFeatureEnabled(product?.ProgramName);
        }

        public long GetUpdateableApplicationsCount()
        {
            return ApplicationController.Layer.GetUpdateableApplicationsCount();
        }

        public void DecreaseUpdateableApplicationsCount()
        {
            ApplicationController.Layer.DecreaseUpdateableAppCounter();
        }

        public bool IsTrialPeriodExpired()
        {
            return ApplicationController.Layer.IsTrialPeriodExpired();
        }

        public bool IsSpotlightEnabled()
        {
            return ApplicationController.Layer.IsSpotlightEnabled();
        }

        public bool IsDriverUpdaterIntegrated()
        {
            return ApplicationController.Layer.IsDriverUpdaterIntegrated();
        }

        private void NewBrowserWindowsByProduct(Product product)
        {
            // Nothing happens when the product has no default URL.
            if (string.IsNullOrWhiteSpace(product?.ProductDefaultUrl))
            {
                return;
            }

            var url = product.ProductDefaultUrl;

            try
            {
                var apppath = string.Empty;

                // These three product ids are opened in a specific browser; every other product
                // goes to NewBrowserWindows with option 0 at the end.
                if ((product.ProductIdDalrotia == "flshn") || (product.ProductIdDalrotia == "flsha") || (product.ProductIdDalrotia == "flshf"))
                {
                    Product osbrowser = null;

                    // The installed-application list is fetched once per instance and reused by
                    // later calls.
                    if (cachedListOfProducts == null)
                    {
                        cachedListOfProducts = ApplicationController.Layer.ListOfInstalledApplications(EApplicationTypes.Installed).ToArray();
                    }

                    if (cachedListOfProducts != null)
                    {
                        // flshf and flshn look up the installed product with their matching id and
                        // set its executable name. flsha only sets an executable name, which is
                        // started by name without a lookup.
                        if (product.ProductIdDalrotia == "flshf")
                        {
                            osbrowser =
                                cachedListOfProducts.FirstOrDefault(x => x.ProductIdDalrotia == "frfx");
                            apppath = @"firefox.exe";
                        }

                        if (product.ProductIdDalrotia == "flshn")
                        {
                            osbrowser =
                               cachedListOfProducts.FirstOrDefault(x => x.ProductIdDalrotia == "2chrm");
                            apppath = @"chrome.exe";
                        }
                        else if (product.ProductIdDalrotia == "flsha")
                        {
                            apppath = @"iexplore.exe";
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(apppath))
                    {
                        try
                        {
                            if (apppath == @"iexplore.exe")
                            {
                                Process.Start(apppath, product.ProductDefaultUrl);
                                return;
                            }
                            else if (osbrowser != null)
                            {
                                // Joins InstallPath and the executable name; a blank InstallPath
                                // uses ProductIcon as the program path instead.
                                String apppathandname = String.Format(@"{0}\{1}", osbrowser.InstallPath, apppath);
                                if (string.IsNullOrWhiteSpace(osbrowser.InstallPath))
                                {
                                    apppathandname = osbrowser.ProductIcon;
                                }

                                Process.Start(apppathandname, product.ProductDefaultUrl);
                                return;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //If no browser found, go to the standard in the regedit for url clicks
                    Logger.Warn("Selected browser not found! Continue with default browser");
                    // Reached when the launch throws or no matching browser product was found. The
                    // user gets a warning box naming the product and executable, and the method
                    // returns without opening the URL.
                    var generalMessage = new GeneralMessageArg
                        {
                            MessageType = EMessageType.Warning,
                            MessageText =
                                GetCurrentGlobalStringTranslation(
                                    "global.warning.assignedApplicationMissing", product.DisplayName, apppath)
                        };
                    ShowUserMessageBox(generalMessage);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            
            // Reached for products outside the three ids, and after an exception in the block
            // above was logged.
            NewBrowserWindows(url, 0);
        }

        public string RunABExperiment(string expId, string lang)
        {
            Logger.Info("Inner Experiment Called");

            try
            {
                // The controller's result is serialized with a new JavaScriptSerializer at its
                // default limits, not with ScriptSerializer; an exception is logged and returns
                // null.
                var jsonObject = ApplicationController.RunABExperiment(expId, lang);
                

                var serializer = new JavaScriptSerializer();
                var serializedResult = serializer.Serialize(jsonObject);
                Logger.Debug("ScriptAPIBase Serialized Result: " + serializedResult);

                Logger.Info("Inner Experiment Call End");

                return serializedResult;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                
                Logger.Info("Inner Experiment Call End");

                return null;
            }
            
        }

        #endregion

        /// <summary>
        /// Wrapper serialized by OnDriverScanDone so the page receives the driver list and the scan
        /// counts in one object.
        /// </summary>
        private class ListInfoForClient
        {
            public Product[] Items { get; set; }

            public LastScanInfoEx ScanInfo { get; set; }
        }

        /// <summary>
        /// Static and public: the first instance constructed while it is true sends the app-open
        /// events and sets it back to false.
        /// </summary>
        public static bool SendDailyAppOpenEvents = false;
    }
}
