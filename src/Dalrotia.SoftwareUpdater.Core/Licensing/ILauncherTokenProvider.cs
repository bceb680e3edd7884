/*
 * Supplies a read-only token string; no member sets or refreshes it.
 */
namespace Dalrotia.SoftwareUpdater.Core.Licensing
{
    public interface ILauncherTokenProvider
    {
        string CurrentToken { get; }
    }
}
