using System;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// A view's script API (the page's "external") as the controller drives it.
    /// </summary>
    public interface IScriptApi
    {
        IBrowserControl Browser { get; }

        event EventHandler<UiActionEventArgs> ActionCompleted;

        void DisplayTimedNotification(EMessageType type, string text, string resourceId, string uniqueId = null, int timeInMSec = 4000);

        void CallJavascriptMethod(string methodName, string jsonizedParameter, bool paramIsString = false);

        void NavigateTo(string url);

        void GotoAnchor(string anchor);

        void PostInitializeView();

        void HandleParameters(string parameters);

        void ProductChanged(ProductEventArg productChanges);

        void GeneralMessage(GeneralMessageArg generalMessage);

        void ShowNotification(NotificationObject notification);
    }

    /// <summary>
    /// The browser control behind a view; the object is a WinForms Control.
    /// </summary>
    public interface IBrowserControl
    {
        bool IsValid { get; }

        void RegisterJavascript(string name, object obj);

        void ExecuteScript(string method);

        void ExecuteScript(string method, string param, bool paramIsString);

        void InvokeIfNecessary(Action action);

        void LoadContent(string html);
    }
}
