/*
 * Two IBrowserControl implementations let the script API drive either a Chromium control or an
 * Internet Explorer WebBrowser in the same way. Both bind an object for page scripts, call a page
 * function with no argument or one, run work on the control's UI thread and load HTML directly.
 * The Chromium view builds script text, while the IE view calls the page function through the
 * document's InvokeScript.
 */
using System;
using System.Web;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// The Chromium view: scripts are sent as "method(param)", a string parameter quoted.
    /// </summary>
    public class ChromBrowser : ChromiumWebBrowser, IBrowserControl
    {
        public ChromBrowser(string url) : base(url)
        {
        }

        public bool IsValid => IsBrowserInitialized && !IsDisposed;

        public void RegisterJavascript(string name, object obj)
        {
            JavascriptObjectRepository.Register(name, obj);
        }

        public void ExecuteScript(string method)
        {
            ExecuteScriptAsync(method + "()");
        }

        public void ExecuteScript(string method, string param, bool paramIsString)
        {
            // With paramIsString the value becomes a quoted JavaScript string literal, e.g. method
            // show and param a"b give show("a\"b"). Otherwise param is pasted in as is, so it must
            // already be a valid expression such as JSON.
            ExecuteScriptAsync($"{method}({(paramIsString ? HttpUtility.JavaScriptStringEncode(param, true) : param)})");
        }

        public void InvokeIfNecessary(Action action)
        {
            // BeginInvoke only queues the action on the control's thread and returns at once, so
            // from another thread the action runs later; on the UI thread it runs synchronously.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        public void LoadContent(string html)
        {
            LoadHtml(html);
        }
    }

    /// <summary>
    /// The Internet Explorer view: the script API is the page's window.external.
    /// </summary>
    public class IeBrowser : WebBrowser, IBrowserControl
    {
        public IeBrowser(string url)
        {
            Navigate(url);
        }

        /// <summary>
        /// Stays false until navigation has produced a document.
        /// </summary>
        public bool IsValid => !IsDisposed && Document != null;

        public void RegisterJavascript(string name, object obj)
        {
            // The name is not used: the object becomes the page's window.external, so only one
            // object can be bound and a later call replaces it.
            ObjectForScripting = obj;
        }

        public void ExecuteScript(string method)
        {
            // With no document yet, the call is skipped without notice.
            Document?.InvokeScript(method);
        }

        public void ExecuteScript(string method, string param, bool paramIsString)
        {
            // The value reaches the page function as a string argument whatever paramIsString
            // says, since no script text is built here.
            Document?.InvokeScript(method, new object[] { param });
        }

        public void InvokeIfNecessary(Action action)
        {
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        public void LoadContent(string html)
        {
            DocumentText = html;
        }
    }
}
