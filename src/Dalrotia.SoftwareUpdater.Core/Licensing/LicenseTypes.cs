namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    /// <summary>
    /// Declaration order fixes the underlying values, so adding a member anywhere but the end
    /// renumbers the others. The launcher's (Basic, Trial, Upgrade) and the UI's (None, Pro) names
    /// are aliases of the same three states.
    /// </summary>
    public enum LicenseTypes
    {
        Free,
        Paid,
        Evaluation,
        None = Free,
        Basic = Free,
        Trial = Evaluation,
        Upgrade = Paid,
        Pro = Paid
    }
}
