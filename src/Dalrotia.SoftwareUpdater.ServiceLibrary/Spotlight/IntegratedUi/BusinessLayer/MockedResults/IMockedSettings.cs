/*
 * Reports whether scan and update are mocked and how long a mocked scan or update lasts.
 */
using System;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public interface IMockedSettings
    {
        bool IsScanAndUpdateMocked();

        TimeSpan MockedUpdateDuration { get; }

        TimeSpan MockedScanDuration { get; }
    }
}
