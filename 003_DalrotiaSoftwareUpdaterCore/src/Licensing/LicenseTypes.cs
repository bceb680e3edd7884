namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    /// <summary>
    /// Declaration order fixes the underlying values, so adding a member anywhere but the end
    /// renumbers the others.
    /// </summary>
    public enum LicenseTypes
    {
        Free,
        Paid,
        Evaluation
    }
}
