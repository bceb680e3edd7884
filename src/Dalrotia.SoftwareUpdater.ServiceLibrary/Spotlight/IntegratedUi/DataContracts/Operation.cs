/*
 * Names the operation that is active; None has the value 0, so it is the default.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    public enum Operation
    {
        None = 0,
        Scanning = 1,
        Updating = 2
    }
}
