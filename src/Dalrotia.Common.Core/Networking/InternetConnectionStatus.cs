/*
 * The two states the connection monitor reports; Disconnected is zero, the default value.
 */
namespace Dalrotia.Common.Core.Networking
{
    public enum InternetConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }
}
