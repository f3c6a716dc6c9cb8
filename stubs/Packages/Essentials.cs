// Stand-in for Xamarin.Essentials' Connectivity and Launcher (the served netstandard build throws for
// both). The network is a device: Connectivity.SetProfiles is how the stand-in platform, a typed
// command or a test changes it. Launcher shows the address it is asked to open and opens nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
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
    }

    public static class Connectivity
    {
        private static ConnectionProfile[] profiles = { ConnectionProfile.WiFi };

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => profiles;

        public static NetworkAccess NetworkAccess => profiles.Length == 0 ? NetworkAccess.None : NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// The device joins or leaves networks; listeners hear of it when the set changes.
        /// </summary>
        public static void SetProfiles(params ConnectionProfile[] connectionProfiles)
        {
            if (profiles.SequenceEqual(connectionProfiles))
                return;
            profiles = connectionProfiles;
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, profiles));
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// The addresses handed to the browser, oldest first.
        /// </summary>
        public static List<Uri> Opened { get; } = new List<Uri>();

        public static event Action<Uri> Opening;

        public static Task OpenAsync(Uri uri)
        {
            Opened.Add(uri);
            Opening?.Invoke(uri);
            return Task.CompletedTask;
        }
    }
}
