// Plain stand-in for the CefSharp browser (nothing is rendered): a WinForms control that keeps its address, loads the page through the registered scheme handler and records the scripts sent to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IBrowser, IBrowserHost
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public string Address { get; private set; }

        /// <summary>
        /// True once the control has its window handle; the address is loaded then.
        /// </summary>
        public bool IsBrowserInitialized { get; private set; }

        /// <summary>
        /// The text of the page last loaded (stand-in only).
        /// </summary>
        public string LoadedHtml { get; private set; }

        /// <summary>
        /// The scripts sent to the page, in order (stand-in only).
        /// </summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public IBrowser GetBrowser()
        {
            return IsBrowserInitialized ? this : null;
        }

        IBrowserHost IBrowser.GetHost()
        {
            return this;
        }

        void IBrowserHost.NotifyMoveOrResizeStarted()
        {
        }

        void IBrowserHost.SetZoomLevel(double zoomLevel)
        {
        }

        /// <summary>
        /// Asks the factory registered for the address's scheme for the page; an address of any
        /// other scheme loads nothing.
        /// </summary>
        public void Load(string url)
        {
            Address = url;
            var scheme = url.Split(':')[0];
            var factory = IsBrowserInitialized
                ? Cef.Settings?.CefCustomSchemes.FirstOrDefault(s => string.Equals(s.SchemeName, scheme, StringComparison.OrdinalIgnoreCase))?.SchemeHandlerFactory
                : null;
            if ((factory?.Create(this, null, scheme, new Request { Url = url }) as ResourceHandler)?.Stream is Stream stream)
            {
                using (var reader = new StreamReader(stream))
                {
                    LoadHtml(reader.ReadToEnd());
                }
            }
        }

        public void LoadHtml(string html)
        {
            LoadedHtml = html;
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs());
        }

        public void ExecuteScriptAsync(string script)
        {
            lock (ExecutedScripts)
            {
                ExecutedScripts.Add(script);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitialized = true;
            Load(Address);
        }
    }
}
