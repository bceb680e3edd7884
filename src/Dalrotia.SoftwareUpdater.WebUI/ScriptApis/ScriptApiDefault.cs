/*
 * The default page's script API overrides the action handler of ScriptApiBase. Each UI action is
 * handed to the UiActionsHelper method for the matching step, together with either the product or
 * the event arguments that step needs. Actions not listed in the switch are ignored.
 */
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Products;

namespace Dalrotia.SoftwareUpdater.WebUI.ScriptApis
{
    /// <summary>
    /// The script API of the default page: it turns the product jobs' actions into the product
    /// action states of the page (UiActionsHelper).
    /// </summary>
    public class ScriptApiDefault : ScriptApiBase
    {
        public ScriptApiDefault(IApplicationController applicationController, IBrowserControl browser, string pageId)
            : base(applicationController, browser, pageId)
        {
        }

        protected override void HandleActionExtension(object sender, UiActionEventArgs actionArgs)
        {
            // The product commands send their product as the action's arguments.
            var product = actionArgs.Product ?? actionArgs.Arguments as Product;
            switch (actionArgs.Action)
            {
                case EuiActionName.UpdateBegin:
                    UiActionsHelper.HandleActionPreparing(this, product);
                    break;
                case EuiActionName.DownloadAndInstallBegin:
                    UiActionsHelper.HandleActionDownloadStarted(this, product);
                    break;
                case EuiActionName.DownloadAndInstallAbort:
                    // The direct casts here and below throw InvalidCastException when Arguments
                    // has another type.
                    UiActionsHelper.HandleActionDownloadProgressing(this, (StateChangedEventArgs)actionArgs.Arguments);
                    break;
                case EuiActionName.DownloadAndInstallDone:
                    UiActionsHelper.HandleActionDownloadCompleted(this, (CompletedEventArgs<object>)actionArgs.Arguments);
                    break;
                case EuiActionName.UpdateFailed:
                    UiActionsHelper.HandleActionInstallWaiting(this, (StateChangedEventArgs)actionArgs.Arguments);
                    break;
                // Only this case checks the type. When Arguments is not a StateChangedEventArgs,
                // no case matches and the action is ignored.
                case EuiActionName.UpdateAbort when actionArgs.Arguments is StateChangedEventArgs args:
                    UiActionsHelper.HandleActionInstallStarted(this, args);
                    break;
                case EuiActionName.Install:
                case EuiActionName.UpdateDone:
                    // Both actions share one handler, which receives the whole action arguments
                    // rather than a product.
                    UiActionsHelper.HandleActionInstallCompleted(this, actionArgs);
                    break;
            }
        }
    }
}
