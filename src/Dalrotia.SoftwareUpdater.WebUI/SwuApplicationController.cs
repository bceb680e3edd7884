/*
 * Drives the updater's single browser view from the WinForms control. The first request for a view
 * creates the browser and its script API, later requests reuse that one instance, and visibility
 * is switched on the UI thread. Install jobs are started through the business layer, and their
 * completion is reported to OnActionCompletedApi as UiActionEventArgs. A repeating ten-second
 * timer, started in the constructor, checks the background service and pushes a general error into
 * the page when the service stays down. InitializeViews, SetGlobalError and ShowAdInApp all work
 * through GetView with the default page.
 */
using Dalrotia.SoftwareUpdater.BusinessLayer;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Contracts;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.WebUI.ScriptApis;
using CefSharp;
using CefSharp.WinForms;
using NLog;
using ServiceStack.Text;
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Timers;
using Dalrotia.SoftwareUpdater.Core.Enums;
using System.Threading;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    class SwuApplicationController : BaseApplicationController, IApplicationController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static and set again by each constructed controller; when true, every browser URL built
        /// afterwards gets a beta=1 parameter.
        /// </summary>
        private static bool betaVersion = false;
        private System.Timers.Timer checkServiceTimer = null;

        const string fileStartDir = "file://C:/code/SoftwareUpdater/PrivateBranches/Development/BuildOutput/bin/x86/Debug/";
        public SwuApplicationController(UserControl userControl) : base(userControl)
        {
            betaVersion = Core.Utils.Helper.IsBetaVersion();

            // Fires every 10,000 ms on a thread-pool thread, not the UI thread; AutoReset keeps it
            // repeating until the service check stops it.
            checkServiceTimer = new System.Timers.Timer(10000);
            checkServiceTimer.AutoReset = true;
            checkServiceTimer.Elapsed += CheckServiceTimerOnElapsed;
            checkServiceTimer.Start();
        }

        /// <summary>
        /// IsPro is assigned after UpdateHeight has used the flag, and the request for the default
        /// page creates the browser on the first call.
        /// </summary>
        public override void InitializeViews(bool useChronium, bool isPro)
        { 

            UpdateHeight(isPro);
            IsPro = isPro;
            GetView("default.html");
        }

        /// <summary>
        /// Returns true as soon as the work is queued with BeginInvoke, not when the browser is
        /// shown; an exception thrown later inside the delegate on the UI thread is not caught
        /// here. When no browser exists yet, the queued work does nothing.
        /// </summary>
        public override bool ShowView(string viewName = null)
        {
            if (String.IsNullOrWhiteSpace(viewName))
            {
                viewName = "default.html";
            }

            try
            {
                MainUserControl.BeginInvoke(new MethodInvoker(delegate
                {
                    if (ScriptApiControl != null && ScriptApiControl.Browser != null)
                    {
                        ((Control)ScriptApiControl.Browser).Visible = true;
                        ((Control)ScriptApiControl.Browser).BringToFront();

                        // Every other child of the container, including the loading-image panel,
                        // is hidden, so only the browser stays visible.
                        foreach (Control control in MainUserControl.WebControls)
                        {
                            if (control != (ScriptApiControl.Browser as Control))
                            {
                                control.Visible = false;
                            }
                        }
                    }
                }));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Forwards the move or resize notice to the CEF browser host only when the browser's
        /// runtime type is exactly ChromBrowser; any exception, such as one from a browser not yet
        /// created, is swallowed.
        /// </summary>
        public override void HandleNotificationMoveOrResizeStarted()
        {
            try
            {
                if (ScriptApiControl.Browser.GetType() == typeof(ChromBrowser))
                    (ScriptApiControl.Browser as ChromiumWebBrowser).GetBrowser().GetHost().NotifyMoveOrResizeStarted();

            }
            catch (Exception) { }
        } 

        /// <summary>
        /// Returns true once an install job was created and started, which says nothing about the
        /// install outcome; the outcome reaches the UI only through the Completed handler. A null
        /// job means the job could not be created, so an error notification is shown and false is
        /// returned.
        /// </summary>
        public bool InstallProductAsync(bool delegateToService, Core.Products.Product product, bool silent, int timeout = -1)
        {
            
            bool returnStatus = false;

            VoidJobContext currentInstallJob = Layer.InstallProductAsync(null, delegateToService, product, silent, timeout);

            //if task could not be created it will be null
            if (currentInstallJob != null)
            {
                // Subscribed before StartJob, so a job that finishes quickly cannot complete
                // without notifying the views.
                currentInstallJob.Completed += (sender, args) =>
                {
                    Logger.Info("callbackInstall.Completed, notify views about failed or ok");
                    if (args.State.SuccessfullEnd())
                    {
                        Logger.Info("callbackInstall.Completed was ok!!!!");
                    }
                    else
                    {
                        Logger.Info("callbackInstall.Completed failed!!!!, no scan, notification already sent");

                    }
                    // Success and failure are both forwarded as an Install action that carries the
                    // job arguments, the product and delegateToService, which becomes
                    // ScanOverService.
                    OnActionCompletedApi(sender, new UiActionEventArgs(Core.Enums.EuiActionName.Install, args, product, this, delegateToService));
                };
                currentInstallJob.StartJob();
                returnStatus = true;
             }
            else
            {
                Logger.Info("InstallProductAsync failed!!!!, now notify each view about failure");
                ScriptApiControl.DisplayTimedNotification(Core.Enums.EMessageType.Error,
                                               null,
                                               "global.error.General");

                
            }

            return returnStatus;
        }

        /// <summary>
        /// Passes the numeric error to the page's ExternalSetErrorState as text, e.g. 3 becomes
        /// "3", then navigates the browser to the default page. It can run on the timer's
        /// thread-pool thread.
        /// </summary>
        public void SetGlobalError(int error)
        {
            GetView("default.html").CallJavascriptMethod("ExternalSetErrorState", error.ToString(), false);
            ScriptApiControl.NavigateTo("default.html");
        }


        public void ShowAdInApp()
        {
            GetView("default.html").CallJavascriptMethod("SetDefView", "", false);
            GetView("default.html").CallJavascriptMethod("showFreeToPaidOverview", "true", true);
            ScriptApiControl.NavigateTo("default.html");
        }


        internal IScriptApi GetView(string partialViewUrl)
        {
            string pageName;

            string anchorIdentifier;
            string paramStr;

            string pageNameNormalized = NormalizePartialUrl(partialViewUrl);
            string apiIdentifier = String.Format("{0}WebViews/{1}", "custom://", pageNameNormalized);

            GetDataFromUrl(apiIdentifier, out pageName, out anchorIdentifier, out paramStr);

            if (ScriptApiControl != null)
            {
                if (!String.IsNullOrWhiteSpace(anchorIdentifier))
                {
                    ScriptApiControl.GotoAnchor(anchorIdentifier);

                }
            }
            else
            {
                ScriptApiControl = CreateChromBrowserInstance(pageName);
                if (ScriptApiControl != null)
                {
                    // The browser joins the user control's panel before ActionCompleted is wired
                    // and PostInitializeView runs, so it is already in the control tree when
                    // post-initialization starts.
                    MainUserControl.AddBrowserControl((Control)ScriptApiControl.Browser);
                    ScriptApiControl.ActionCompleted += OnActionCompletedApi;
                    ScriptApiControl.PostInitializeView();

                }
            }

            if (!String.IsNullOrWhiteSpace(paramStr) && ScriptApiControl != null)
            {
                ScriptApiControl.HandleParameters(paramStr);
            }

            return ScriptApiControl;
        }


        #region private helper methodes

        private void CreateHtmlContent(IBrowserControl browser)
        {
            String html = Helper.GetFileContentFromResource("WebViews.default.html", true);
            string[] cssFiles = GetCssFiles();
            string cssContent = GetFileContents(cssFiles);
            html = html.Replace("/***styleContent***/", cssContent);


            string[] jsFiles =  GetJsFiles();
            string jsContent = GetFileContents(jsFiles);

            html = html.Replace("/***scriptContent***/", jsContent);

            html = html.Replace("<link href=\"../", "<link href=\"" + fileStartDir);
            html = html.Replace("<script src=\"../", "<script src=\"" + fileStartDir);
            
            browser.LoadContent(html);
        }




        private string[] GetCssFiles()
        {
            return new string[]
            {
                "css/mainbasedesign.css",
                "css/main.css",
                "css/about.css",
                "css/popup.css",
                 "css/header.css",
                 "_3p/jquery-ui.css",
                 "css/applications.css",
                 "css/drivers.css", 
                 "css/overview.css",
                 "css/activity.css",
                 "css/settings.css",
                 "css/fonts/aviraicons.css"

            };

        }

        private string[] GetJsFiles()
        {
            return new string[]
            {
                "_3p/jquery-1.11.3.min.js", 
                "_3p/jquery-ui.min.js", 
                 "_3p/spin.min.js",
                "javascript/lng.js",
                "javascript/main.js", 
                "javascript/externals.js",
                "javascript/overview.js",
                "javascript/applications.js",
                "javascript/activity.js",
                "javascript/setting.js",
                "javascript/driver.js"

            };
        }

        private string GetFileContents(string[] files)
        {
            string fileContents = string.Empty;

            foreach (string file in files)
            {
                string fileResource = Helper.GetFileContentFromResource(file.Replace("/", "."),true);
                fileContents += fileResource;
                fileContents += Environment.NewLine;
            }
            return fileContents;
        }

        /// <summary>
        /// A negative check is confirmed by polling ten more times, 100 ms apart, so a service that
        /// comes back within about one second causes no error.
        /// </summary>
        private void CheckServiceTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            var running = Layer.ServiceIsRunning();
           
            if (!running)
            {
                for(int i= 0;i<10;i++)
                {
                    Thread.Sleep(100);
                    if(Layer.ServiceIsRunning())
                    {
                        return; //still running, ok !!!
                    }
                }

                // Stopping first means the general error is raised once, and no further checks run
                // afterwards, even if the service returns.
                checkServiceTimer.Stop();
                SetGlobalError((int)ErrorState.GeneralError);
            }
        }


        private IScriptApi CreateChromBrowserInstance(string pageName)
        {
            IBrowserControl browser;

            string culture = CultureInfo.DefaultThreadCurrentCulture.Name;

            string pageNameNormalized = NormalizePartialUrl(pageName);

            string pageId = pageNameNormalized.Substring(0, pageNameNormalized.IndexOf('.'));

            string viewUrl = String.Format("{0}WebViews\\{1}?lng={2}&pageId={3}", "custom://", pageNameNormalized, culture, pageId);


            if (betaVersion)
            {
                viewUrl = viewUrl + "&" +
                                       "beta=1";
            }
            
           
            if (IsChromBrowser)
            {
                browser = new ChromBrowser(viewUrl ) { Dock = DockStyle.Fill };
                // Only when DpiX is within 0.01 of 1.2 is a zoom level of DpiX applied, and it is
                // reapplied after every frame finishes loading.
                if (Math.Abs(DpiX - 1.2) < 0.01) //at 120%
                    ((IWebBrowser)browser).FrameLoadEnd += (sender, args) => { ((IWebBrowser)browser).SetZoomLevel(DpiX); };
            }
            else
            {
                // Any other setting falls back to IeBrowser with the same URL.
                browser = new IeBrowser(viewUrl) { Dock = DockStyle.Fill };
            }

            return new Dalrotia.SoftwareUpdater.WebUI.ScriptApis.ScriptApiDefault(this, browser, pageId);
        }


        #endregion

        public void UpdateHeightAd()
        {
            base.UpdateHeightAd();
        }

        /// <summary>
        /// Runs the experiment first and only then stores the current experiment id in
        /// Tracker.abExperimentId. Any exception is logged and turned into a null result.
        /// </summary>
        public JsonObject RunABExperiment(string expId, string lang)
        {
            try
            {
                var result = Layer.RunABExperiment(expId, lang);
                Logger.Debug("Client Layer result: " + (result?.ToString() ?? "Failed to get PayloadData."));
                Core.Utils.Tracker.abExperimentId = Layer.GetCurrentExperimentIdAndSetToServiceTracker();
                Logger.Debug("Client Layer Tracker.abExperimentId: " + Core.Utils.Tracker.abExperimentId);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed during getting PayloadData");
                return null;
            }
        }

        /// <summary>
        /// Returns the business layer's result directly; unlike RunABExperiment, it does not assign
        /// Tracker.abExperimentId here.
        /// </summary>
        public string GetCurrentExperimentIdAndSetToServiceTracker()
        {
            return Layer.GetCurrentExperimentIdAndSetToServiceTracker();
        }
    }
}
