/*
 * Hosts the updater's web interface as a WinForms user control. On Load it creates the controller
 * that all instances share through a static property, initializes CEF once per process when
 * Chromium is to be used, reads the license to choose paid or free views, and then shows the
 * default view. The controller puts its browser controls into the fill-docked container panel
 * through AddBrowserControl and finds them again through WebControls. Move or resize notices are
 * forwarded only after Load has finished. Dispose tears down the shared controller before it shuts
 * CEF down.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dalrotia.SoftwareUpdater.BusinessLayer;
using Dalrotia.SoftwareUpdater.Core;
using CefSharp;
using NLog;
using CefSharp.WinForms;
using ServiceStack.Text;
using Dalrotia.SoftwareUpdater.WebUI.Scheme;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Interfaces;


namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// ComVisible exposes the public members of this control to COM callers.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class MainViewUc : UserControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set at the end of a successful OnLoad; until then NotifyMoveOrResizeStarted does
        /// nothing.
        /// </summary>
        private bool alreadyInitialized;
        /// <summary>
        /// System DPI scale rounded to two decimals by OnLoad, e.g. 1.25 at 125% scaling; it
        /// decides whether CEF gets a forced scale factor.
        /// </summary>
        private double dpiScale = 1;
        public static string AdBannerUrl = "http://ad.yieldlab.net/d/2150806/5153/728x90?ts=[timestamp]";
        public event EventHandler<bool> LoadCompleted;

        public enum AdEventType
        {
            xmas,proxy,burda,zanox
        }
        /// <summary>
        /// Public and static, so any code can preset it before HideAd is first read.
        /// </summary>
        public static bool? hideAd = null;

        private string xmasAdUrl = null;

        private System.Windows.Forms.Panel panelAppContainer;
        private System.Windows.Forms.Panel panel1;
        private System.ComponentModel.IContainer components = null;

        private void ApplicationController_RegisterForAction(object sender, UiActionEventArgs e)
        {
            if (e != null && e.Action == Core.Enums.EuiActionName.ShowXmasAd)
            {
               DisplayXmasAd();
            }
        }
        private void DisplayXmasAd()
        {
            try
            {
                // The base name of the image; AdBannerUrl changes only once the path is built below.
                var bannerName = "SWU-banner";
                string[] lngUi = Helper.CalculateCurrentLanguage()?.Split('-');
                string lng = lngUi[0]?.ToUpper();
                string[] lngDif = { "DE", "EN", "ES", "IT", "FR" };
                string xmasKundenStandardGroup = lng == "DE" ? "oxYT" :
                                                    lng == "EN" ? "pKtj" :
                                                    lng == "ES" ? "pSf5" :
                                                    lng == "IT" ? "pWuj" :
                                                    lng == "FR" ? "pYYX" : "pKtj";
                this.xmasAdUrl = $"http://eepurl.com/c_{xmasKundenStandardGroup}";
                AdBannerUrl = Array.Exists(lngDif, c => c == lng) ? $@"Images\xmas\{bannerName}-{lng}.jpg" : $@"Images\xmas\{bannerName}-EN.jpg";

                dpiScale = Math.Round(Dalrotia.SoftwareUpdater.Core.Utils.Helper.GetCurrentSystemDpiScale(),2);
                ApplicationController.UpdateHeightAd();
            }
            catch { }
        }
        public static bool HideAd
        {
            get
            {
                
                // Only an unset value is replaced; a value assigned earlier, true or false, is
                // returned as it is.
                if (hideAd == null)
                {
                    hideAd = false;
                }
                return hideAd.Value;
            }
        }
        public MainViewUc()
        {
            this.InitializeComponent();
            // Optimized double buffering, together with DoubleBuffered set in InitializeComponent,
            // paints through an off-screen buffer to reduce flicker while the browser content
            // redraws.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        private void webBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            e.Cancel = true;
            if(e.Url.AbsolutePath != "blank" && IsExternalWebLink(e.Url))            Process.Start(e.Url.ToString());
        }

        private static bool IsExternalWebLink(Uri url)
        {
            return url != null && url.IsAbsoluteUri &&
                   (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeMailto);
        }

        

        private void OnNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
        }

        public void StartResizing(int x, int y)
        {
        }

        public void StopResizing(int x, int y)
        {
        }

        public void MoveControl(int x, int y)
        {
        }

        /// <summary>
        /// The container panel's child list, which also holds the loading-image panel; the
        /// controller's ShowView hides every entry here except the active browser.
        /// </summary>
        public Control.ControlCollection WebControls
        {
            get
            {
                return this.panelAppContainer.Controls;
            }
        }

        /// <summary>
        /// Static, so one controller serves every instance, and each OnLoad overwrites the previous
        /// one without disposing it.
        /// </summary>
        private static IApplicationController ApplicationController { get; set; }

        /// <summary>
        /// OnLoad only checks this for null: when it is unset, Chromium is used without asking the
        /// controller.
        /// </summary>
        public IMainForm MainWindowController { get; set; }


        /// <summary>
        /// The controller is static, so disposing any instance tears down the shared controller.
        /// Cef.Shutdown runs last, after the controls that use CEF are disposed. A finalized
        /// instance (disposing false) leaves both alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && ApplicationController != null)
            {
                (ApplicationController as SwuApplicationController).Dispose();
                ApplicationController = null;
            }

            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                Cef.Shutdown();
            }
        }


        /// <summary>
        /// Called by the controller when it creates its browser; the control joins the fill-docked
        /// panel next to the loading image.
        /// </summary>
        public void AddBrowserControl(Control ctrl)
        {
            this.panelAppContainer.Controls.Add(ctrl);
        }

        public void NotifyMoveOrResizeStarted()
        {
            // Calls that arrive before OnLoad completes, or after Dispose has cleared the
            // controller, are dropped.
            if (alreadyInitialized && ApplicationController != null)
            {
                ApplicationController.HandleNotificationMoveOrResizeStarted();
            }
            
        }

        public void TempDisableAdView(bool hide)
        {
        }

        public void HideAdFrame(bool isHidden)
        {
        }

        /// <summary>
        /// Off the UI thread the action is queued with BeginInvoke, and this method returns before
        /// the action runs; on the UI thread the action runs synchronously. BeginInvoke needs the
        /// control's window handle to exist.
        /// </summary>
        public void InvokeIfNecessary(MethodInvoker action)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Any exception is logged as fatal and rethrown, so a failure here, including a failed CEF
        /// start, escapes the Load event.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Begin initializing UI");
                dpiScale = Math.Round(Dalrotia.SoftwareUpdater.Core.Utils.Helper.GetCurrentSystemDpiScale(),2);
                ApplicationController = new SwuApplicationController(this);

                // Without a main window controller the control always uses Chromium; with one, the
                // controller's IsChromBrowser decides.
                bool useChronium = true;
                if (MainWindowController != null)
                {
                    useChronium = ApplicationController.IsChromBrowser;
                }
                // CEF can be initialized only once per process, so a second control that loads in
                // the same process skips the whole settings block.
                if (useChronium && !Cef.IsInitialized)
                {
                
                    CefSettings globalSettings = new CefSettings();
                    // Set before Cef.Initialize and before any browser exists, because the binding
                    // mode applies to the whole process.
                    CefSharpSettings.LegacyJavascriptBindingEnabled = true;

                    globalSettings.LogSeverity = LogSeverity.Disable;
                    globalSettings.CefCommandLineArgs.Add("disable-plugins-discovery", "1");
                    globalSettings.CefCommandLineArgs["enable-system-flash"] = "0";
                    globalSettings.CefCommandLineArgs.Add("off-screen-rendering-enabled", "1");
                    globalSettings.CefCommandLineArgs.Add("transparent-painting-enabled", "1");

                    globalSettings.CefCommandLineArgs.Add("disable-gpu", "disable-gpu");
                    globalSettings.CefCommandLineArgs.Add("high-dpi-support", "1");
                    // Only scales strictly between 1.23 and 1.26, that is 125% where dpiScale is
                    // 1.25, pin the device scale factor to 1; at 1.0 or 1.5 CEF keeps its own
                    // high-DPI scaling.
                    if (dpiScale > 1.23 && dpiScale < 1.26)
                        globalSettings.CefCommandLineArgs.Add("force-device-scale-factor", "1");

                    // Requests that use this scheme name are answered by
                    // EmbResSchemeHandlerFactory.
                    globalSettings.RegisterScheme(new CefCustomScheme()
                    {
                        SchemeName = EmbResSchemeHandlerFactory.SchemeName,
                        SchemeHandlerFactory = new EmbResSchemeHandlerFactory()
                    });

                    // A false result becomes an exception, so no views are built on a CEF that
                    // failed to start.
                    bool initializedSuccessfully = Cef.Initialize(globalSettings);
                    if (!initializedSuccessfully)
                    {
                        Logger.Fatal("CEF initialization failed");
                        throw new ApplicationException("CEF initialization failed");
                    }
                }
                else
                {
                    Logger.Info("no chrom initialization");
                }
                // The registered user only feeds the log; a null result is not treated as an
                // error.
                var registeredUser = ApplicationController.Layer.GetRegisteredUser();
                if (registeredUser != null)
                    Logger.Info("Retrieved registered user {0} ", registeredUser);
                else
                    Logger.Warn("No user data for registered user retrieved !");
                SwuLicenseStatus licInfo = ApplicationController.Layer.RetrieveLicenseInformation();
                // Stored in the shared singleton before the views are initialized.
                LicenseInformationSingleton.Instance.LicenseStatus = licInfo;
                // Paid views need a Pro or Evaluation license whose expiration lies after the
                // current local time; an expired Pro license, e.g. one that ran out yesterday,
                // falls through to the free branch with isPro false.
                if (licInfo.LicenseType == LicenseTypes.Pro && licInfo.ExpirationDate > DateTime.Now)
                {
                    Logger.Info("Running a paid license, expires " + licInfo.ExpirationDate.ToShortDateString() +
                                " Subscription: " + (licInfo.HasSubscription ? "yes" : "no"));
                    ApplicationController.InitializeViews(useChronium, true);
                }
                else if (licInfo.LicenseType == LicenseTypes.Evaluation && licInfo.ExpirationDate > DateTime.Now)
                {
                    Logger.Info("Running a evaluation license, expires " + licInfo.ExpirationDate.ToShortDateString());
                    ApplicationController.InitializeViews(useChronium, true);
                }
                else
                {
                    Logger.Info("Running a free license");
                    ApplicationController.InitializeViews(useChronium, false);
                }
                // Set only after InitializeViews has run, so move and resize forwarding never
                // reaches a controller without views.
                alreadyInitialized = true;

                ApplicationController.ShowDefaultView();
                Logger.Info("Application started, version: " + WebUI.ScriptApis.ScriptApiBase.GetVersionInformation());
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "OnLoad failed.");
                throw;
            }

        }

        /// <summary>
        /// Raises LoadCompleted with true, synchronously on the calling thread.
        /// </summary>
        public void DocumentLoaded()
        {
            LoadCompleted?.Invoke(this, true);
        }

        public void RefreshPage(string message)
        {
            Console.WriteLine(message);
        }
        /// <summary>
        /// Writes a fixed marker to the console and sends the passed text to the class logger at
        /// Info level.
        /// </summary>
        public void DebugLog(string log)
        {
            Console.WriteLine("Logging Page");
            Logger.Info(log);
            
        }

        private float GetScale()
        {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();

            int LogicalScreenHeight = GetDeviceCaps(desktop, 10);
            int PhysicalScreenHeight = GetDeviceCaps(desktop, 117);

            float ScreenScalingFactor = (float)PhysicalScreenHeight / (float)LogicalScreenHeight;
            return ScreenScalingFactor; // 1.25 = 125%
        }

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// The container panel fills the control and starts with a stretched loading image.
        /// AutoScaleMode.Dpi with 240 by 240 dimensions scales the layout from a 240 DPI design
        /// base to the current DPI.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelAppContainer = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelAppContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelAppContainer
            // 
            this.panelAppContainer.Controls.Add(this.panel1);
            this.panelAppContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelAppContainer.Location = new System.Drawing.Point(0, 0);
            this.panelAppContainer.Margin = new System.Windows.Forms.Padding(10);
            this.panelAppContainer.Name = "panelAppContainer";
            this.panelAppContainer.Size = new System.Drawing.Size(1340, 1052);
            this.panelAppContainer.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = global::Dalrotia.SoftwareUpdater.WebUI.Properties.Resources.ajax_loader;
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Location = new System.Drawing.Point(376, 453);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(640, 100);
            this.panel1.TabIndex = 0;
            // 
            // MainViewUc
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(240F, 240F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelAppContainer);
            this.DoubleBuffered = true;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "MainViewUc";
            this.Size = new System.Drawing.Size(1340, 1052);
            this.Load += new System.EventHandler(this.OnLoad);
            this.panelAppContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
