namespace Dalrotia.SoftwareUpdater.CommunicationManager.Command
{
    using System.Collections.Generic;
    using NLog;

    /// <summary>
    /// Holds commands by id; Execute runs the one set under the id, an unknown id is only logged.
    /// </summary>
    public class CommandControler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<int, ICommand> commands = new Dictionary<int, ICommand>();

        public void SetCommand(int id, ICommand command)
        {
            commands[id] = command;
        }

        public void Execute(int id, object[] args)
        {
            ICommand command;
            if (commands.TryGetValue(id, out command))
            {
                command.Execute(args);
            }
            else
            {
                Logger.Warn("No command set for id {0}", id);
            }
        }
    }
}
