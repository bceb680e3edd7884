/*
 * Event signature for IJobContextState.StateChanged; its arguments come as StateChangedEventArgs.
 */
namespace Dalrotia.SoftwareUpdater.Core.JobFunctionality
{
    public delegate void StateChangedEventHandler(object sender, StateChangedEventArgs e);
}
