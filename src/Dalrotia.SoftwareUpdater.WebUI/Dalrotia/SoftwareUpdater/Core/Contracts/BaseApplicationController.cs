/*
 * Base of the UI controllers. The constructor creates the client layer and a diary writer, and
 * wires the layer's product, message and notification events to whichever ScriptApiControl is set
 * when an event fires. Window commands from the page go to the hosting window when there is one,
 * or straight to the user control. The views exchange actions through RegisterForAction. Dispose
 * releases the script API, if it is disposable, and then the layer.
 */
using System;
using System.Windows.Forms;
using Dalrotia.SoftwareUpdater.BusinessLayer;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.DiaryStats;
using Dalrotia.SoftwareUpdater.WebUI;

namespace Dalrotia.SoftwareUpdater.Core.Contracts
{
    /// <summary>
    /// The UI controller's common part: it makes the layer and passes the layer's events to the
    /// view, and passes the page's window calls to the hosting window (MainViewUc.MainWindowController).
    /// </summary>
    public abstract class BaseApplicationController : IDisposable
    {
        protected BaseApplicationController(UserControl userControl)
        {
            // The cast throws InvalidCastException for any control that is not a MainViewUc.
            MainUserControl = (MainViewUc)userControl;
            Layer = new ClientLayer();
            // ScriptApiControl is read when the event fires, so a script API assigned later still
            // gets events, while events raised before that are dropped.
            Layer.ProductChanged += (sender, e) => ScriptApiControl?.ProductChanged(e);
            Layer.GeneralMessage += (sender, e) => ScriptApiControl?.GeneralMessage(e);
            Layer.SendNotification += (sender, e) => ScriptApiControl?.ShowNotification(e);
            DiaryWriter = new DiaryWriter();
        }

        public event EventHandler<UiActionEventArgs> RegisterForAction;

        public ILayer Layer { get; }

        public IDiaryWriter DiaryWriter { get; }

        public bool IsPro { get; set; }

        /// <summary>
        /// Backed by the ProductSettings singleton rather than a field, so the choice is shared
        /// with all other readers of those settings.
        /// </summary>
        public bool IsChromBrowser
        {
            get { return ProductSettings.Instance.Setting.ChromeBrowser; }
            set { ProductSettings.Instance.SaveBrowserSetting(value); }
        }

        /// <summary>
        /// The screen's scale, e.g. 1.2 at 120%.
        /// </summary>
        public double DpiX => Utils.Helper.GetCurrentSystemDpiScale();

        public IScriptApi ScriptApiControl { get; set; }

        public MainViewUc MainUserControl { get; }

        /// <summary>
        /// Looked up on every call, and when it is null the window calls below do nothing.
        /// </summary>
        private IMainForm MainWindow => MainUserControl.MainWindowController;

        public abstract void InitializeViews(bool useChronium, bool isPro);

        public abstract bool ShowView(string viewName = null);

        public abstract void HandleNotificationMoveOrResizeStarted();

        public void ShowDefaultView()
        {
            ShowView();
        }

        public void UpdateHeight(bool isPro)
        {
            MainWindow?.UpdateHeight(isPro);
        }

        protected void UpdateHeightAd()
        {
            MainWindow?.UpdateHeightAd();
        }

        public void CloseMe()
        {
            MainWindow?.CloseMe();
        }

        public void MinimizeMe()
        {
            MainWindow?.MinimizeMe();
        }

        public void MoveMe()
        {
            MainWindow?.MoveMe();
        }

        public void ResizeMe()
        {
            MainWindow?.ResizeMe();
        }

        public void ChildFrameLoaded()
        {
            MainWindow?.ChildFrameLoaded();
        }

        public void DocumentLoaded()
        {
            // Unlike the window calls, these have no null check; they rely on the user control the
            // constructor stored.
            MainUserControl.DocumentLoaded();
        }

        public void StartResizing(int x, int y)
        {
            MainUserControl.StartResizing(x, y);
        }

        public void StopResizing(int x, int y)
        {
            MainUserControl.StopResizing(x, y);
        }

        public void MoveControl(int x, int y)
        {
            MainUserControl.MoveControl(x, y);
        }

        public void TempDisableAdView(bool hide)
        {
            MainUserControl.TempDisableAdView(hide);
        }

        /// <summary>
        /// A view's action goes to every view registered for actions.
        /// </summary>
        public void OnActionCompletedApi(object sender, UiActionEventArgs e)
        {
            // Passes the original sender on, so a registered view can tell which view raised the
            // action.
            RegisterForAction?.Invoke(sender, e);
        }

        /// <summary>
        /// A view's address below custom://WebViews/, '\' turned into '/', e.g.
        /// "custom://WebViews\default.html" gives "default.html".
        /// </summary>
        public string NormalizePartialUrl(string url)
        {
            url = url.Replace('\\', '/');
            const string prefix = "custom://WebViews/";
            return (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? url.Substring(prefix.Length) : url).TrimStart('/');
        }

        /// <summary>
        /// Splits custom://WebViews/page.html#anchor?params into its page (with ".html"), anchor
        /// and parameters; a missing part is null.
        /// </summary>
        public void GetDataFromUrl(string url, out string pageName, out string anchor, out string paramStr)
        {
            var page = NormalizePartialUrl(url);
            // The query is cut off before the anchor is looked for. "p.html#top?x=1" gives page
            // "p.html", anchor "top" and paramStr "x=1". "p.html?x=1#top" gives paramStr "x=1#top"
            // and no anchor, and "p.html?" gives an empty paramStr, not null.
            var query = page.IndexOf('?');
            paramStr = query < 0 ? null : page.Substring(query + 1);
            page = query < 0 ? page : page.Substring(0, query);
            var hash = page.IndexOf('#');
            anchor = hash < 0 ? null : page.Substring(hash + 1);
            pageName = hash < 0 ? page : page.Substring(0, hash);
        }

        public void Dispose()
        {
            (ScriptApiControl as IDisposable)?.Dispose();
            // Layer is never null, since the constructor sets it.
            Layer.Dispose();
        }
    }
}
