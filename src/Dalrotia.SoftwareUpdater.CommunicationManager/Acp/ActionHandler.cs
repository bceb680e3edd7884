/*
 * Links the quick actions shown to clients with local callbacks. Add and Update store the callback
 * by action id and publish a QuickAction whose payload is a swu-action document. When a client
 * posts that payload to /swu-actions, SwuActionRepository raises Created, and the handler runs the
 * callback registered under the same id, passing it the command.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System;
    using System.Collections.Generic;
    using Dalrotia.Acp.Resources;
    using ServiceStack.Text;
    using Dalrotia.Acp.Messages.JsonApi;
    using Dalrotia.Acp.Extensions;
    using Dalrotia.Acp;

    public class ActionHandler
    {
        private readonly AcpHandler acpHandler;

        /// <summary>
        /// Callbacks keyed by action id; Add and Update overwrite any existing entry for the same
        /// id.
        /// </summary>
        private readonly Dictionary<string, Action<string>> actions = new Dictionary<string, Action<string>>();

        public ActionHandler(AcpHandler acp)
        {
            acpHandler = acp;

            // Created events for unknown ids are ignored, and a null callback is skipped by the
            // null-conditional call.
            acpHandler.SwuActionRepository.Created += (s, a) =>
            {
                if (actions.ContainsKey(a.CreatedResource.Id))
                {
                    actions[a.CreatedResource.Id]?.Invoke(a.CreatedResource.Command);
                }
            };
        }

        public void Add(ActionWrapper action)
        {
            var quickAction = ToAcpQuickAction(action);
            actions[action.Id] = action.Action;
            acpHandler.QuickActionRepository.Add(action.Id, quickAction);
        }

        public void Update(ActionWrapper quickAction)
        {
            var acpQuickAction = ToAcpQuickAction(quickAction);
            actions[quickAction.Id] = quickAction.Action;
            acpHandler.QuickActionRepository.UpdateResource(quickAction.Id, acpQuickAction);
        }

        private QuickAction ToAcpQuickAction(ActionWrapper action)
        {
            // MessageBroker may still be null when actions are added before it is assigned, so the
            // host then falls back to updater.
            var host = acpHandler?.MessageBroker?.HostName;
            if(string.IsNullOrWhiteSpace(host))
            {
                host = "updater";
            }
            // The ActionUri and payload together make the client post back a swu-action carrying
            // this action's id and command; every action gets Order 1.
            return new QuickAction
            {
                ActionPayload = CreateActionPayload(action.Id, action.Command),
                Text = action.Text,
                Order = 1,
                ActionVerb = "POST",
                ActionUri = $"acp://{host}/swu-actions",
                Enabled = action.Enabled
            };
        }

        private JsonObject CreateActionPayload(String id, string command)
        {
            var payload = new SingleResourceDocument<SwuAction>
            {
                Data = new Resource<SwuAction>
                {
                    Type = typeof(SwuAction).GetAcpTypeName(),
                    Attributes = new SwuAction
                    {
                        Command = command,
                        Id = id
                    }
                }
            };
            return JsonObject.Parse(JsonSerializer.SerializeToString(payload));
        }
    }
}
