/*
 * Wraps a blocking wait of a given duration behind an interface.
 */
using System;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public interface IThreadSleepService
    {
        void Sleep(TimeSpan duration);
    }
}
