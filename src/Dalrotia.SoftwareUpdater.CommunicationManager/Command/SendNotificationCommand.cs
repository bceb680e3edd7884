namespace Dalrotia.SoftwareUpdater.CommunicationManager.Command
{
    using System;
    using System.IO.Pipes;
    using System.Text;
    using Dalrotia.SoftwareUpdater.Core.Base.NotificationMessage;
    using NLog;
    using ServiceStack;

    /// <summary>
    /// Shows a notification in the legacy launcher: args are the display time in seconds and the
    /// message. The notification goes as one JSON line (LauncherNotification) to the launcher's
    /// named pipe; when the launcher does not answer the connect, it is only logged.
    /// </summary>
    public class SendNotificationCommand : ICommand
    {
        /// <summary>
        /// The launcher's pipe, named like the mutex it holds while it runs.
        /// </summary>
        public const string PipeName = "038E5EF6-2C1B-4FA1-B082-99E9BB4B85A1";

        public const int ConnectTimeoutMs = 2000;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Execute(object[] args)
        {
            var notification = new LauncherNotification
            {
                Command = Parameters.SendNotification.ToString(),
                p = new P { Duration = int.Parse((string)args[0]), MessageText = (string)args[1] }
            };
            try
            {
                Send(notification, PipeDirection.Out).Dispose();
                Logger.Info("Notification sent to the launcher");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to send the notification to the launcher: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Connects to the launcher's pipe and writes the notification as one JSON line; the pipe
        /// is handed back open, for an answer where it is opened both ways.
        /// </summary>
        public static NamedPipeClientStream Send(LauncherNotification notification, PipeDirection direction)
        {
            var pipe = new NamedPipeClientStream(".", PipeName, direction);
            pipe.Connect(ConnectTimeoutMs);
            var line = Encoding.UTF8.GetBytes(notification.ToJson() + "\n");
            pipe.Write(line, 0, line.Length);
            return pipe;
        }
    }
}
