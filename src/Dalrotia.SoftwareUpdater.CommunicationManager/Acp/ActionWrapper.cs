/*
 * Describes one quick action: its id, label, enabled state (true by default), command, and the
 * callback that runs with that command.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System;

    public class ActionWrapper
    {
        public Action<string> Action { get; set; }

        public string Id { get; set; }

        public string Text { get; set; }

        public bool Enabled { get; set; } = true;

        public String Command { get; set; }
    }
}
