/*
 * Job state with a settable JobId, a ChangeState call taking progress, and a StateChanged event
 * for listeners.
 */
using Dalrotia.SoftwareUpdater.Core.Interfaces;

namespace Dalrotia.SoftwareUpdater.Core.JobFunctionality
{
    public interface IJobContextState
    {
        event StateChangedEventHandler StateChanged;

        string JobId { get; set; }

        void ChangeState(IJobProgress jobState);
    }
}
