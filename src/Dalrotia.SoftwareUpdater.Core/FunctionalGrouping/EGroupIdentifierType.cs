namespace Dalrotia.SoftwareUpdater.Core.FunctionalGrouping
{
    /// <summary>
    /// A/B test bucket of this machine.
    /// </summary>
    public enum EGroupIdentifierType
    {
        None,
        GroupA,
        GroupB,
        GroupC,
        GroupD,
        GroupE
    }
}
