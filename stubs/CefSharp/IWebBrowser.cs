// Plain stand-in for the CefSharp browser (nothing is rendered): the browser's interfaces, events and script binding.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public interface IWebBrowser
    {
        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        void NotifyMoveOrResizeStarted();

        void SetZoomLevel(double zoomLevel);
    }

    public interface IFrame
    {
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }

    public static class WebBrowserExtensions
    {
        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel)
        {
            browser.GetBrowser().GetHost().SetZoomLevel(zoomLevel);
        }
    }

    /// <summary>
    /// Keeps the objects bound to the page by name (a page script would reach them as window.name).
    /// </summary>
    public class JavascriptObjectRepository
    {
        public Dictionary<string, object> Objects { get; } = new Dictionary<string, object>();

        public void Register(string name, object objectToBind)
        {
            Objects[name] = objectToBind;
        }
    }
}
