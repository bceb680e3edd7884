// Example host of the web UI control (not a product part): the product's main window's part only,
// a Form that is the IMainForm of the MainViewUc it shows.
using System;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;
using Dalrotia.SoftwareUpdater.Core.Interfaces;

namespace Dalrotia.SoftwareUpdater.WebUI.Example
{
    public class MainForm : Form, IMainForm
    {
        private readonly MainViewUc view;

        public MainForm()
        {
            Text = "Software Updater";
            Width = 1024;
            Height = 768;
            view = new MainViewUc { Dock = DockStyle.Fill, MainWindowController = this };
            Controls.Add(view);
            // Says which page the browser stand-in loaded, as nothing is rendered.
            Shown += (sender, e) =>
            {
                var browser = view.WebControls.OfType<ChromiumWebBrowser>().FirstOrDefault();
                Console.WriteLine($"Page {browser?.Address}: {browser?.LoadedHtml?.Length ?? 0} characters loaded");
            };
        }

        public void UpdateHeight(bool isPro)
        {
        }

        public void UpdateHeightAd()
        {
        }

        public void MoveMe()
        {
        }

        public void ResizeMe()
        {
        }

        public void MinimizeMe()
        {
            WindowState = FormWindowState.Minimized;
        }

        public void ChildFrameLoaded()
        {
        }

        public void CloseMe()
        {
            Close();
        }

        [STAThread]
        public static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
