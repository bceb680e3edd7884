using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Dalrotia.Common.Core.Networking
{
    /// <summary>
    /// Follows the machine's network state: connected while a network interface other than
    /// loopback or a tunnel is up. StatusChanged is raised only when that status flips.
    /// </summary>
    public sealed class InternetConnectionMonitor : IInternetConnectionMonitor
    {
        private readonly object sync = new object();
        private InternetConnectionStatus lastKnownStatus;

        public InternetConnectionMonitor()
        {
            lastKnownStatus = ReadStatus();
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        }

        public event EventHandler StatusChanged;

        public InternetConnectionStatus LastKnownStatus
        {
            get
            {
                lock (sync)
                {
                    return lastKnownStatus;
                }
            }
        }

        /// <summary>
        /// Reads the state again; raises StatusChanged when it differs from the last known one.
        /// </summary>
        public void Refresh()
        {
            var status = ReadStatus();
            lock (sync)
            {
                if (status == lastKnownStatus)
                {
                    return;
                }

                lastKnownStatus = status;
            }

            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnNetworkChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        private static InternetConnectionStatus ReadStatus()
        {
            try
            {
                var online = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
                return online ? InternetConnectionStatus.Connected : InternetConnectionStatus.Disconnected;
            }
            catch (NetworkInformationException)
            {
                return InternetConnectionStatus.Disconnected;
            }
        }
    }
}
