/*
 * Mirrors the updater's state in the launcher GUI over ACP. Initialize registers a scan quick
 * action. StatusMessageHandler maps each status event to an app status update and enables or
 * disables that action. Stop reports "stopped" and removes all quick actions. Initialize must run
 * before status events arrive, because UpdateLauncherGui uses the stored action.
 */
using Dalrotia.Acp.Resources;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.CommunicationManager.Acp;
using Dalrotia.SoftwareUpdater.Core.Utils;
using NLog;
using System;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    public class LauncherGuiController
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Dalrotia.SoftwareUpdater.CommunicationManager.Acp.AcpHandler acpHandler;
        private readonly SoftwareUpdater softwareUpdaterService;

        /// <summary>
        /// Null until Initialize succeeds. A Scan, Uninitialized, GlobalScanDetect or Download
        /// event before that throws inside UpdateLauncherGui, and StatusMessageHandler logs it.
        /// </summary>
        private Dalrotia.SoftwareUpdater.CommunicationManager.Acp.ActionWrapper scanAction;

        public LauncherGuiController(SoftwareUpdater srv, Dalrotia.SoftwareUpdater.CommunicationManager.Acp.AcpHandler acp)
        {
            softwareUpdaterService = srv;
            acpHandler = acp;
        }

        public void StatusMessageHandler(object sender, Dalrotia.SoftwareUpdater.Core.Base.StatusEventArg e)
        {
            try
            {
                UpdateLauncherGui(e.State, e.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void Initialize()
        {
            try
            {
                var startTime = DateTime.Now;
                // The localized label receives the current short time as a format argument; a
                // blank result falls back to "Scan".
                var localizedTextForActionButton = Invoker.InvokeLocalizedMessage("global.appquickaction.Scan",  new object[] { startTime.ToShortTimeString() });
                if (string.IsNullOrWhiteSpace(localizedTextForActionButton))
                {
                    localizedTextForActionButton = "Scan";
                }

                // Id "1" and command "scan" identify the action; invoking it starts a background
                // scan on the service.
                scanAction = new ActionWrapper() { Id = "1", Text = localizedTextForActionButton, Command = "scan", Action = (s) => 
                    {softwareUpdaterService.StartBackgroundScan();}
                };

                acpHandler.ActionHandler.Add(scanAction);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void Stop()
        {
            try
            {
                acpHandler.AppStatusRepository.Update("stopped", string.Empty);
                acpHandler.QuickActionRepository.DeleteAll(string.Empty);

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Scan and Uninitialized disable the action, GlobalScanDetect enables it, and states not
        /// listed leave the GUI unchanged.
        /// </summary>
        private void UpdateLauncherGui(Dalrotia.SoftwareUpdater.Core.Base.AppState state, string message)
        {
            ActionHandler actionHandler = acpHandler.ActionHandler;
            AppStatusRepository appStatusRepository = acpHandler.AppStatusRepository;

            switch (state)
            {
                case AppState.ShuttingDown:
                case AppState.Error:
                case AppState.Ready:
                    appStatusRepository.Update(state.ToString(), message);
                    break;
                case AppState.Scan:
                case AppState.Uninitialized:
                    scanAction.Enabled = false;
                    appStatusRepository.Update(state.ToString(), message);
                    actionHandler.Update(scanAction);
                    break;
                case AppState.GlobalScanDetect:
                    scanAction.Enabled = true;
                    appStatusRepository.Update(state.ToString(), message);
                    actionHandler.Update(scanAction);
                    break;
                case AppState.Download:
                    // The action update is sent only when the action was enabled, so repeated
                    // Download events do not resend it.
                    if (scanAction.Enabled)
                    {
                        scanAction.Enabled = false;
                        actionHandler.Update(scanAction);
                    }
                    appStatusRepository.Update(state.ToString(), message);
                    break;
            }
        }
    }
}
