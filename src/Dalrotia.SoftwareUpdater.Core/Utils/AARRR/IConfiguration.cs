/*
 * Read-only Token and Service strings; implementations decide where they come from.
 */
namespace Dalrotia.SoftwareUpdater.Core.Utils.AARRR
{
    public interface IConfiguration
    {
        string Token { get; }

        string Service { get; }
    }
}
