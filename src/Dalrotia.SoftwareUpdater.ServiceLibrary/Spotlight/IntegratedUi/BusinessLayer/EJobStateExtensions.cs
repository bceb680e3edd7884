/*
 * Maps core job states onto the UI result code, and decides whether a job may be finished.
 */
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    internal static class EJobStateExtensions
    {
        public static ResultStateCode ConvertToResultStateCode(this EJobState state)
        {
            // Canceled counts as Successful alongside Finished; every other state, None included,
            // becomes Failed.
            return state == EJobState.Finished || state == EJobState.Canceled ? ResultStateCode.Successful : ResultStateCode.Failed;
        }

        public static bool IsJobReadyToFinish(this EJobState state)
        {
            // Only Deploying, None and DeployingFinished answer false; any other value reaches the
            // default branch and answers true.
            switch (state)
            {
                case EJobState.Deploying:
                case EJobState.None:
                case EJobState.DeployingFinished:
                    return false;
                default:
                    return true;
            }
        }
    }
}
