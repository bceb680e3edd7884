/*
 * Keeps one mutable operation value that starts at None. SetScanning and SetUpdating overwrite it
 * and Reset puts None back, without checking what was there before, so any call order is accepted.
 */
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public class CurrentOperation : ICurrentOperation
    {
        public Operation Operation { get; private set; }

        public CurrentOperation()
        {
            Operation = Operation.None;
        }

        public void SetScanning()
        {
            Operation = Operation.Scanning;
        }

        public void SetUpdating()
        {
            Operation = Operation.Updating;
        }

        public void Reset()
        {
            Operation = Operation.None;
        }
    }
}
