/*
 * Result of an operation; Successful is 0, so an unset value reads as success.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    public enum ResultStateCode
    {
        Successful = 0,
        Failed = 1
    }
}
