namespace Dalrotia.SoftwareUpdater.CommunicationManager.Command
{
    /// <summary>
    /// A command the CommandControler runs by its id.
    /// </summary>
    public interface ICommand
    {
        void Execute(object[] args);
    }
}
