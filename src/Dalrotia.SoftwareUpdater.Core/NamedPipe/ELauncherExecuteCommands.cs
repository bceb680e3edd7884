/*
 * Numbered by declaration order, OpenDashboard 0 through UpdateLicense 8, so inserting a member
 * renumbers every later one.
 */
namespace Dalrotia.SoftwareUpdater.Core.NamedPipe
{
    public enum ELauncherExecuteCommands
    {
        OpenDashboard,
        OpenProductDashboard,
        OpenLogonDashboard,
        GetUpgradeLink,
        GetManagedApplicationListSigned,
        GetManagedApplicationList,
        GetInstallInstructions,

        ValidateLicense,
        UpdateLicense,
    }
}
