/*
 * Translates job and product events into script calls on a ScriptApiBase, so the page can update
 * each product's display. Every handler sends ExternalSetProductActionState with a small JSON
 * object built by String.Format, where the doubled braces produce literal braces; the numeric
 * state codes are passed through unchanged. The completion handlers also serialize the job state
 * or result for the page and choose the notification shown to the user.
 */
using System;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Contracts;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.WebUI.ScriptApis;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    public class UiActionsHelper
    {
        public static void HandleActionDownloadStarted(ScriptApiBase api, Product product)
        {
            // Identifies the product by UniqueId, whereas the job-based handlers use
            // State.ObjectId; for UniqueId abc the page receives {"id":"abc","state":2 }.
            api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":2 }}", product.UniqueId), false);
        }

        public static void HandleActionDownloadProgressing(ScriptApiBase api, StateChangedEventArgs args)
        {
            // The full job state is sent first, then the action state with ProgressPercentage
            // inserted as a bare number, e.g. 40 gives "progress":40.
            string serializedEntity = api.ScriptSerializer.Serialize(args.State);
            api.CallJavascriptMethod("ExternalUpdateProductState", serializedEntity, false);
            api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":2,\"progress\":{1}  }}", args.State.ObjectId, args.State.ProgressPercentage), false);
        }

        /// <summary>
        /// On success the page gets a notification, the updated job state, the install information
        /// from Result and, last, state 4. On failure state 1 is sent first, then the notification:
        /// cancelled and partially finished jobs warn, and every other failure is shown as an
        /// error.
        /// </summary>
        public static void HandleActionDownloadCompleted(ScriptApiBase api, CompletedEventArgs<object> args)
        {
            string messageKey;
            if (args.State.SuccessfullEnd())
            {
                messageKey = "global.downloadOf.complete";
                api.DisplayTimedNotification(Core.Enums.EMessageType.Information, null, messageKey, args.State.ObjectId);


                string serializedEntity = api.ScriptSerializer.Serialize(args.State);
                api.CallJavascriptMethod("ExternalUpdateProductState", serializedEntity, false);
                string serializedVersionEntity = api.ScriptSerializer.Serialize(args.Result);
                api.CallJavascriptMethod("ExternalUpdateProductInstallInfo", serializedVersionEntity, false);

                api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":4 }}", args.State.ObjectId), false);
            }
            else
            {
                api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":1 }}", args.State.ObjectId), false);
                Core.Enums.EMessageType messageType;
                if (args.State.StateValue == (int)Core.Enums.EJobState.Cancelled)
                {
                     messageKey = "global.downloadOf.cancelled";
                    messageType = Core.Enums.EMessageType.Warning;
                }
                else if (args.State.StateValue == (int)Core.Enums.EJobState.PartiallyFinishedWithErrors)
                {
                    messageKey = "global.downloadOf.partiallyCompleted";
                    messageType = Core.Enums.EMessageType.Warning;
                }
                else
                {
                    messageKey = "global.downloadOf.failed";
                    messageType = Core.Enums.EMessageType.Error;

                }
                api.DisplayTimedNotification(messageType, null, messageKey, args.State.ObjectId); 

            }
        }

        public static void HandleActionInstallWaiting(ScriptApiBase api, StateChangedEventArgs args)
        {
            api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":2 }}", args.State.ObjectId), false);
        }

        public static void HandleActionPreparing(ScriptApiBase api, Product product)
        {
            api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":8192 }}", product.UniqueId), false);
        }

        public static void HandleActionCancelRequested(ScriptApiBase api, Product product)
        {
            api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":16384 }}", product.UniqueId), false);
        }

        public static void HandleActionInstallStarted(ScriptApiBase api, StateChangedEventArgs args)
        {
           api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":8 }}", args.State.ObjectId), false);
        }
        
        /// <summary>
        /// Expects Arguments to hold a CompletedEventArgs&lt;object&gt;; any other type makes the
        /// cast throw, and a null Arguments leads to a NullReferenceException on the next line.
        /// </summary>
        public static void HandleActionInstallCompleted(ScriptApiBase api,  UiActionEventArgs args)
        {
            CompletedEventArgs<object> eventArgs = (CompletedEventArgs<object>)args.Arguments;
            if (eventArgs.State.SuccessfullEnd() == false)
            {


                // A failure with the not-admin error gets the same state 16 as success; every
                // other failure gets state 1.
                if (eventArgs.State.ErrorId == (int)Core.Enums.EJobError.UserNotAdmin)
                {
                    api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":16 }}", eventArgs.State.ObjectId), false);
                }
                else
                {
                    api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":1 }}", eventArgs.State.ObjectId), false);
                }
               
               
            }
            else
            {
                api.CallJavascriptMethod("ExternalSetProductActionState", String.Format("{{\"id\":\"{0}\",\"state\":16 }}", eventArgs.State.ObjectId), false);
                
            }

            
            // Completed is the default; only Cancelled, ErrorOccurred, and FinishedWithWarnings
            // with the not-admin error change it, so a FinishedWithWarnings job with any other
            // error id is still reported as Completed.
            var newState = Core.Enums.EProductChangeState.Completed;
            switch (eventArgs.State.StateValue)
            {
                case (int)Core.Enums.EJobState.Cancelled:
                    newState = Core.Enums.EProductChangeState.Canceled;
                    break;
                case (int)Core.Enums.EJobState.ErrorOccurred:
                    newState = Core.Enums.EProductChangeState.Error;
                    break;
                case (int)Core.Enums.EJobState.FinishedWithWarnings:
                    if (eventArgs.State.ErrorId == (int)Core.Enums.EJobError.UserNotAdmin)
                    {
                        //admin rights are needed to install this product
                        newState = Core.Enums.EProductChangeState.AdminRightsNeeded;
                    }

                    break;

            }

            // The page is told the final state, together with the job's error message and its job
            // type converted from the stored integer.
            api.ProductChanged(newState,
                    eventArgs.State.ErrorMessage,
                    (Core.Enums.EJobType)eventArgs.State.CurrentJobTypeValue);
            
        }

       
    }
}
