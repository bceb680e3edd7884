/*
 * Tells whether an operation is still running; InProgress is 0, so it is the default.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    public enum OperationState
    {
        InProgress = 0,
        Finished = 1
    }
}
