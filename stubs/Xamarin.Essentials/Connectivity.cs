// Stand-in for Xamarin.Essentials Connectivity, NetworkAccess, ConnectionProfile and
// ConnectivityChangedEventArgs (the Android build of Xamarin.Essentials): the stand-in device is online
// while the host has a working network interface, and says so when that changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        static EventHandler<ConnectivityChangedEventArgs> _changed;

        /// <summary>
        /// Only Internet or None comes back here, depending on whether the host has any network
        /// available; Essentials on Android can also report Local, ConstrainedInternet or Unknown.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;

        /// <summary>
        /// Every running non-loopback interface counts as WiFi if it is wireless and as Ethernet
        /// otherwise, so Cellular and Bluetooth never appear.
        /// </summary>
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet)
            .Distinct()
            .ToList();

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                if (_changed == null)
                {
                    NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                }

                _changed += value;
            }
            remove
            {
                _changed -= value;
                if (_changed == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                }
            }
        }

        static void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) =>
            MainThread.BeginInvokeOnMainThread(() => _changed?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles)));
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4,
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }

        public override string ToString() => $"{nameof(NetworkAccess)}: {NetworkAccess}, {nameof(ConnectionProfiles)}: [{string.Join(", ", ConnectionProfiles)}]";
    }
}
