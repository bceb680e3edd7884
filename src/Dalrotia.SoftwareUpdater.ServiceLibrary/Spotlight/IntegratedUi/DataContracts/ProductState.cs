/*
 * Tells whether a product is current; the default value 0 means UpToDate.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    public enum ProductState
    {
        UpToDate = 0,
        Outdated = 1
    }
}
