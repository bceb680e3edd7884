/*
 * Holds at most one ScanResult. Push replaces any earlier value, Peek returns it without removing
 * it, and after Clear, Peek returns null.
 */
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public class ScanResultStash : IStash<ScanResult>
    {
        private ScanResult stash;

        public void Push(ScanResult data)
        {
            stash = data;
        }

        public ScanResult Peek()
        {
            return stash;
        }

        public void Clear()
        {
            stash = null;
        }
    }
}
