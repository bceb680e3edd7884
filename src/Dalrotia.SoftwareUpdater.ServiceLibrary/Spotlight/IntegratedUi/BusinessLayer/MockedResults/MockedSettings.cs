/*
 * Supplies mocked-mode settings from the Helper: whether scan and update are mocked, and how long
 * each mocked operation lasts, with ten seconds passed as the default duration. Each value is read
 * again on every access.
 */
using System;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults
{
    public class MockedSettings : IMockedSettings
    {
        public bool IsScanAndUpdateMocked()
        {
            return Helper.IsNewWCFAPIMockedScanAndUpdateEnabled();
        }

        public TimeSpan MockedUpdateDuration
        {
            get { return Helper.GetNewWCFAPIMockedUpdateDuration(defaultMockedOperationDuration); }
        }

        public TimeSpan MockedScanDuration
        {
            get { return Helper.GetNewWCFAPIMockedScanDuration(defaultMockedOperationDuration); }
        }

        private TimeSpan defaultMockedOperationDuration = TimeSpan.FromSeconds(10);
    }
}
