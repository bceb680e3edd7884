/*
 * Severity rank where nonzero values grow as severity falls, from Critical at 1 to Low at 4; None
 * is 0.
 */
namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts
{
    public enum ProductUpdateSeverity
    {
        None = 0,
        Critical = 1,
        Important = 2,
        Moderate = 3,
        Low = 4
    }
}
