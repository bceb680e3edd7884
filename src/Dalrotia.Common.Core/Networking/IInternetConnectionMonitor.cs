using System;

namespace Dalrotia.Common.Core.Networking
{
    /// <summary>
    /// Knows whether the machine is online and tells when that changes.
    /// </summary>
    public interface IInternetConnectionMonitor
    {
        event EventHandler StatusChanged;

        InternetConnectionStatus LastKnownStatus { get; }
    }
}
