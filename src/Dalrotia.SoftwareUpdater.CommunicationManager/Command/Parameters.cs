namespace Dalrotia.SoftwareUpdater.CommunicationManager.Command
{
    /// <summary>
    /// The ids the commands are set and executed under.
    /// </summary>
    public enum Parameters
    {
        SendNotification
    }
}
