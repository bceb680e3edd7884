using System;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.DiaryStats;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// The UI controller as the control and the script API see it: it owns the layer and the single
    /// browser view, and carries actions between the views and the window.
    /// </summary>
    public interface IApplicationController
    {
        ILayer Layer { get; }

        bool IsPro { get; }

        bool IsChromBrowser { get; set; }

        IDiaryWriter DiaryWriter { get; }

        event EventHandler<UiActionEventArgs> RegisterForAction;

        void InitializeViews(bool useChronium, bool isPro);

        bool ShowView(string viewName = null);

        void ShowDefaultView();

        void HandleNotificationMoveOrResizeStarted();

        void UpdateHeightAd();

        void SetGlobalError(int error);

        bool InstallProductAsync(bool delegateToService, Product product, bool silent = false, int timeout = -1);

        JsonObject RunABExperiment(string expId, string lang);

        string GetCurrentExperimentIdAndSetToServiceTracker();

        void CloseMe();

        void MinimizeMe();

        void MoveMe();

        void ResizeMe();

        void ChildFrameLoaded();

        void DocumentLoaded();

        void StartResizing(int x, int y);

        void StopResizing(int x, int y);

        void MoveControl(int x, int y);

        void TempDisableAdView(bool hide);
    }
}
