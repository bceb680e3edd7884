/*
 * Tracks which operation is in progress: SetScanning and SetUpdating mark one, and Reset clears
 * it.
 */
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public interface ICurrentOperation
    {
        Operation Operation { get; }
        void SetScanning();

        void SetUpdating();

        void Reset();

    }
}
