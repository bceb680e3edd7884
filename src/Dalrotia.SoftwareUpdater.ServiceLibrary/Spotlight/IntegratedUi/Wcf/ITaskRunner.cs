/*
 * Starts an action on a thread pool thread and returns a Task for it.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf
{
    public interface ITaskRunner
    {
        Task RunOnThreadPoolThread(Action action);
    }
}
