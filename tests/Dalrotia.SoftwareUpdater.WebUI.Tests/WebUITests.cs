/*
 * Runs the web UI control inside a real WinForms host. Each test creates a Host form that
 * implements IMainForm, embeds MainViewUc, records the window calls the page makes, and exposes
 * the browser and its "external" script object. Tests call that object the way the page would,
 * then look for the expected scripts in the browser's ExecutedScripts list, pumping the message
 * loop wherever results arrive later. No service runs, so calls that depend on it take their error
 * or fallback paths. The local scan test instead installs a catalog file, a registry uninstall
 * entry and an assessment object, and removes the entry and the file afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Dalrotia.SoftwareUpdater.BusinessLayer;
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.CommunicationManager.Command;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.IvantiNetWrapper.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.WebUI.Scheme;
using Dalrotia.SoftwareUpdater.WebUI.ScriptApis;
using Microsoft.Win32;
using Xunit;

namespace Dalrotia.SoftwareUpdater.WebUI.Tests
{
    /// <summary>
    /// The control is shown in a host window as the product's main window shows it, and the page's
    /// calls go to its "external" object. No service runs here (and Mono has no pipe client).
    /// </summary>
    public class WebUITests
    {
        /// <summary>
        /// The address the control is expected to load. The custom scheme maps it to the embedded
        /// default.html, with the language and page id in the query.
        /// </summary>
        private const string PageAddress = @"custom://WebViews\default.html?lng=en-US&pageId=default";

        /// <summary>
        /// Stands in for the main window: every IMainForm call from the page is appended to Calls
        /// in order, so tests can compare the exact sequence.
        /// </summary>
        private class Host : Form, IMainForm
        {
            public readonly List<string> Calls = new List<string>();
            public readonly MainViewUc View;

            public Host()
            {
                // Setting MainWindowController to this form routes the control's window requests
                // to the IMainForm methods below.
                View = new MainViewUc { Dock = DockStyle.Fill, MainWindowController = this };
                Controls.Add(View);
                // Show creates the window handle, and one DoEvents pass lets the control set up
                // its browser before a test reads Browser.
                Show();
                Application.DoEvents();
            }

            /// <summary>
            /// Single throws unless the control holds exactly one ChromiumWebBrowser.
            /// </summary>
            public ChromiumWebBrowser Browser => View.WebControls.OfType<ChromiumWebBrowser>().Single();

            /// <summary>
            /// This is the object the page reaches as "external", cast to the default API type that
            /// tests call directly.
            /// </summary>
            public ScriptApiDefault Api => (ScriptApiDefault)Browser.JavascriptObjectRepository.Objects["external"];

            /// <summary>
            /// Matches the whole script text exactly, so arguments and spacing must be the same as
            /// what the API emits, e.g. "ExternalSetErrorState(1)".
            /// </summary>
            public bool Sent(string script) => Browser.ExecutedScripts.Contains(script);

            /// <summary>
            /// Records its flag, so a free user's view shows up in Calls as "UpdateHeight False".
            /// </summary>
            public void UpdateHeight(bool isPro) => Calls.Add("UpdateHeight " + isPro);
            public void UpdateHeightAd() => Calls.Add("UpdateHeightAd");
            public void MoveMe() => Calls.Add("MoveMe");
            public void ResizeMe() => Calls.Add("ResizeMe");
            public void MinimizeMe() => Calls.Add("MinimizeMe");
            public void ChildFrameLoaded() => Calls.Add("ChildFrameLoaded");
            public void CloseMe() => Calls.Add("CloseMe");
        }

        /// <summary>
        /// Runs the message loop for about the given time, in 20 ms steps, so browser callbacks
        /// queued to the UI thread are delivered; a plain Sleep on this thread would hold them
        /// back.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            for (var end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
            }
        }

        [Fact]
        public void ControlLoadsThePageAndShowsTheServiceDownError()
        {
            using (var host = new Host())
            {
                Assert.Equal(PageAddress, host.Browser.Address);
                Assert.Equal(Helper.GetFileContentFromResource(@"WebViews\default.html", true), host.Browser.LoadedHtml);
                // The API already reports error state 1 here, before the page has asked for any
                // scan.
                Assert.Equal(1, host.Api.GetApplicationErrorState());

                // The page's first scan: the service cannot be reached, so the page gets error state 1.
                Assert.False(host.Api.ScanApplications(true));
                Assert.True(host.Sent("ExternalSetErrorState(1)"));

                // Another control that is only finalized, never disposed, leaves the browser engine to this one.
                new Action(() => new MainViewUc())();
                // Collect followed by WaitForPendingFinalizers makes the abandoned control's
                // finalizer run now, so the check below sees its effect.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.True(Cef.IsInitialized);
            }
        }

        [Fact]
        public void LocalScanFindsTheOutdatedProgram()
        {
            // The engine gets a licence code of the test's own: the program's is empty, so there the
            // engine refuses the scan (the page then gets error state 1).
            const string licence = "test-licence", key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WebUITest";
            Executer.Instance.Metadata = () => new IvantiMetadata(licence);
            // The directory is created and any old catalog deleted because ZipArchiveMode.Create
            // refuses to open a file that already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ProductInfo.ShavlikCatalogPath));
            File.Delete(ProductInfo.ShavlikCatalogPath);
            using (var zip = ZipFile.Open(ProductInfo.ShavlikCatalogPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("catalog.xml").Open()))
            {
                // One product, id 4, with the search text "Page Tool", and one patch for it fixing
                // version 1.2. Against the registry entry's version 1.0, the test expects exactly
                // one outdated program.
                writer.Write("<catalog version='2.0.1' built='2024-05-01'><products><vendor id='1' name='Acme'><family id='2' name='Tools'><version id='3' name='1.x'>" +
                             "<product id='4' name='Page Tool 1' searchCriteria='Page Tool'/></version></family></vendor></products><bulletins/><patches>" +
                             "<patch uid='6f1c7a52-0000-4000-8000-0000000000b1' product='4' name='Page Tool 1.2' kb='Q12' fixedVersion='1.2' released='2024-01-01'/></patches></catalog>");
            }

            // Overwrites the factory's private static field by reflection, so scans use this
            // assessment built on the test licence and catalog. If the field is renamed, GetField
            // returns null and this line throws.
            typeof(BusinessLayerFactory).GetField("ivantiAssessment", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new IvantiAssessment(licence, ProductInfo.ShavlikCatalogPath, null, false, null));
            // Writing under HKLM needs administrator rights; the key imitates an installed
            // program's uninstall record.
            using (var entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "Page Tool 1");
                entry.SetValue("DisplayVersion", "1.0");
            }

            // The cleanup sits in finally, so the registry key, the factory's objects and the
            // catalog are removed even when an assertion fails.
            try
            {
                using (var host = new Host())
                {
                    // Turns off the service path so the scan runs in this process against the
                    // assessment injected above.
                    host.Api.SetScanOverService(false);
                    // True only means the scan started; its outcome reaches the page later as a
                    // script.
                    Assert.True(host.Api.ScanApplications(false));
                    // Polls up to 300 times at 100 ms each, about 30 s, and stops early on either
                    // the finished script or the error script.
                    for (var i = 0; i < 300 && !host.Sent("ExternalAsyncScanFinished()") && !host.Sent("ExternalSetErrorState(1)"); i++)
                    {
                        Pump(100);
                    }

                    Assert.True(host.Sent("ExternalAsyncScanFinished()"));
                    // JavaScriptSerializer returns small whole numbers as int, so the boxed value
                    // equals the expected 1.
                    Assert.Equal(1, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(host.Api.GetLastScanInfo(false))["CountOfOutdatedProducts"]);
                    Assert.Equal(1, host.Api.GetCountOfOutdatedApplications());
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
                BusinessLayerFactory.DisposeMetadataManagerandPatchScanner();
                File.Delete(ProductInfo.ShavlikCatalogPath);
            }
        }

        [Fact]
        public void SchemeHandlerServesTheEmbeddedFiles()
        {
            // Turns the factory's result into "mime body", or null when the factory returns no
            // ResourceHandler, as it does for the missing file below.
            string Serve(string url) => new EmbResSchemeHandlerFactory().Create(null, null, "custom", new Request { Url = url }) is ResourceHandler handler
                ? handler.MimeType + " " + new StreamReader(handler.Stream).ReadToEnd()
                : null;

            var page = Serve(PageAddress);
            Assert.StartsWith("text/html <!DOCTYPE html>", page);
            Assert.Contains("/***scriptContent***/", page);
            // Lookup ignores case, the query and the fragment, so this differently written address
            // yields the same page.
            Assert.Equal(page, Serve("custom://webviews/DEFAULT.HTML#top"));
            Assert.StartsWith("application/json {\"StringTable\"", Serve("custom://Lng/en-US/global.json"));
            Assert.Null(Serve("custom://WebViews/missing.html"));
        }

        [Fact]
        public void StringTablesAndTranslations()
        {
            using (var host = new Host())
            {
                Assert.Equal("en-US", host.Api.GetCurrentLanguage());
                var table = new JavaScriptSerializer().Deserialize<StringTableData>(host.Api.GetDefaultStringTable("default")).StringTable;
                Assert.Contains(table, item => item.Id == "global.button.ok" && item.Value == "OK");
                // Neither lookup throws here; a language and a path that yield no table both come
                // back as an empty string.
                Assert.Equal("", host.Api.GetStringTable("de-DE", "default"));
                Assert.Equal("", host.Api.GetCoreStringTableAsJson(@"..\Lng", "global"));
            }

            // The count 3 is put into the en-US text for this id, while an unknown id yields null.
            Assert.Equal("3 programs are outdated.", ScriptApiBase.GlobalTranslate("global.notification.numOutdated", 3));
            Assert.Null(ScriptApiBase.GlobalTranslate("no.such.id"));
            // The service's notifications load WebUI.dll from beside Core.dll.
            Assert.Equal("3 programs are outdated.", Invoker.InvokeLocalizedMessage("global.notification.numOutdated", 3));
        }

        [Fact]
        public void FreeUserGetsTheFreeViewAndNoUpdate()
        {
            using (var host = new Host())
            {
                // Added while the Host was being built: a free user makes the control ask for the
                // non-pro height.
                Assert.Contains("UpdateHeight False", host.Calls);
                Assert.False(host.Api.IsProVersion());
                Assert.Equal("", host.Api.GetLicenceExpirationDate());
                Assert.True(host.Api.IsTrialPeriodExpired()); // the service can't be asked
                Assert.Equal(0, host.Api.GetUpdateableApplicationsCount());

                // The update feature is not enabled for this free user: the update never begins.
                host.Api.SendProductCommand("update", "{\"UniqueId\":\"acme\",\"ProgramName\":\"Acme\"}");
                // Gives an update that had wrongly started 1.5 s to send state 8192, which is the
                // state UpdateBegin produces below.
                Pump(1500);
                Assert.DoesNotContain(host.Browser.ExecutedScripts, s => s.Contains("8192"));

                // The product commands' actions, sent as SendProductCommand sends them, reach the page.
                var product = new Product { UniqueId = "acme" };
                host.Api.SendActionEvent(new UiActionEventArgs(EuiActionName.UpdateBegin, product));
                host.Api.SendActionEvent(new UiActionEventArgs(EuiActionName.DownloadAndInstallBegin, product));
                // Each action maps to a numeric state, UpdateBegin to 8192 and
                // DownloadAndInstallBegin to 2; the text must match exactly, including the space
                // before the closing brace.
                Assert.True(host.Sent("ExternalSetProductActionState({\"id\":\"acme\",\"state\":8192 })"));
                Assert.True(host.Sent("ExternalSetProductActionState({\"id\":\"acme\",\"state\":2 })"));

                // The update job's end, as the service hands it to the job the page registered.
                bool Ended(EJobState state, string text)
                {
                    var job = new TypedJobContext<IEnumerable<ProductInstallInfo>>();
                    host.Api.RegisterUpdateNotifications(job);
                    job.Complete(new JobProgress(JobProgress.CreateJobId(EJobType.Install, "acme")) { StateValue = (int)state, CurrentJobTypeValue = (int)EJobType.Install });
                    return host.Browser.ExecutedScripts.Any(s => s.Contains($"\"Text\":\"{text}\""));
                }

                Assert.True(Ended(EJobState.Finished, "Installed successfully."));
                // Checked between the two calls to show that the failure text comes only from the
                // Error job, not from the Finished one.
                Assert.DoesNotContain(host.Browser.ExecutedScripts, s => s.Contains("The installation failed."));
                Assert.True(Ended(EJobState.Error, "The installation failed."));
            }
        }

        [Fact]
        public void UserButtonAndUpgradeLinkGoToTheLaunchersPipe()
        {
            // Plays the launcher on its pipe: takes one command line and answers the given line.
            Task<string> Launcher(string answer) => Task.Run(() =>
            {
                // Each Launcher call accepts one connection on this name; after it returns, no
                // server listens until the next call.
                using (var pipe = new NamedPipeServerStream(SendNotificationCommand.PipeName, PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    var command = new StreamReader(pipe).ReadLine();
                    // A null answer means the launcher reads the command and closes the pipe
                    // without replying.
                    if (answer != null)
                    {
                        var writer = new StreamWriter(pipe);
                        writer.WriteLine(answer);
                        writer.Flush();
                    }

                    return command;
                }
            });
            // Waits at most 5 s; null means no command arrived in time.
            string Received(Task<string> launcher) => launcher.Wait(5000) ? launcher.Result : null;

            using (var host = new Host())
            {
                var dashboard = Launcher(null);
                host.Api.OnUserClicked();
                // The first click finds a listening launcher and sends command "0"; it shows no
                // connection error.
                Assert.Equal("{\"c\":\"0\"}", Received(dashboard));
                Assert.DoesNotContain(host.Browser.ExecutedScripts, s => s.Contains("global.error.noConnection"));
                // The launcher task has ended, so this click finds no pipe server and the page
                // gets the noConnection message.
                host.Api.OnUserClicked();
                Assert.Contains(host.Browser.ExecutedScripts, s => s.Contains("global.error.noConnection"));
            }

            ILayer layer = new ClientLayer();
            var upgrade = Launcher("no link");
            // The launcher answers "no link" and the call returns false; the second call finds no
            // server and also returns false.
            Assert.False(layer.OpenUpgradeLink());
            Assert.Equal("{\"c\":\"3\"}", Received(upgrade));
            Assert.False(layer.OpenUpgradeLink());
        }

        [Fact]
        public void WindowCallsReachTheHostWindow()
        {
            using (var host = new Host())
            {
                var loaded = false;
                // The event's argument is a bool; the handler keeps it so the test can check it
                // afterwards.
                host.View.LoadCompleted += (sender, e) => loaded = e;
                // Building the Host already added UpdateHeight, so Calls is cleared to compare
                // only the calls made below.
                host.Calls.Clear();

                host.Api.MinimizeApplication();
                host.Api.MouseDownEvent();
                host.Api.MouseResizeEvent();
                host.Api.ChildFrameLoaded();
                host.Api.CloseApplication();
                host.Api.DocumentLoaded();

                // DocumentLoaded adds nothing to Calls, so the list holds just the five window
                // calls in the order they were made.
                Assert.Equal(new[] { "MinimizeMe", "MoveMe", "ResizeMe", "ChildFrameLoaded", "CloseMe" }, host.Calls);
                Assert.True(host.Sent("endMove()"));
                Assert.True(loaded);
            }
        }
    }
}
