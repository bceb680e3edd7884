/*
 * Implements IThreadSleepService by blocking the calling thread for the given duration.
 */
using System.Threading;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public class ThreadSleepService : IThreadSleepService
    {
        public void Sleep(System.TimeSpan duration)
        {
            Thread.Sleep(duration);
        }
    }
}
