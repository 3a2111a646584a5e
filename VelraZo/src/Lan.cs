/*
 * Lists the machine's wired and wireless adapters that are up with their IPv4 addresses and masks,
 * keeps the user's pick in a static field loaded from and saved to a text file, and filters
 * network work by that pick. Routes is the common source: Choices shows all of it, while
 * SelectedRoutes and FindLocal narrow it to the picked address or keep everything when the pick is
 * empty. Broadcast sends one directed-broadcast datagram per remaining route, and FindLocal
 * matches a remote address to a route by masked subnet. The pick is read once when the class
 * initialises and changes only through Select.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace VelraZo
{
    // One entry of the adapter list.
    internal sealed class NetworkChoice
    {
        public string Address;
        public string Label;
        public override string ToString() { return Label; }
    }

    // The chosen adapter is named by its IPv4 address. Empty means "Auto".
    public static class Lan
    {
        private static readonly string Preference = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "cache", "velrazo-adapter.txt");

        /// <summary>
        /// Yields "" (Auto) when the file is missing or cannot be read; Trim drops surrounding
        /// whitespace such as a trailing newline.
        /// </summary>
        private static string ReadChoice()
        {
            try { return File.Exists(Preference) ? File.ReadAllText(Preference).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        private sealed class Route
        {
            public IPAddress Address;
            public IPAddress Mask;
            public string Name;
        }

        /// <summary>
        /// Static initialisers run in textual order, so Preference must stay declared above this
        /// line or ReadChoice would see a null path and fall back to Auto. Volatile makes a pick
        /// from one thread visible to others; readers copy it into a local so one call sees a
        /// single value.
        /// </summary>
        private static volatile string selected = ReadChoice();

        // The chosen adapter's IPv4 address, or "" for "Auto".
        public static string Selected { get { return selected; } }

        // Remembered in "cache\\velrazo-adapter.txt" under the application
        // directory. Pass "" to return to "Auto".
        public static void Select(string address)
        {
            // The in-memory pick changes first and stays even when saving fails, in which case it
            // lasts only for this run.
            selected = address;
            try {
                // Creates the cache folder when absent; WriteAllText replaces the previous pick.
                Directory.CreateDirectory(Path.GetDirectoryName(Preference));
                File.WriteAllText(Preference, address);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The "Network" window's list: "Auto" first, then every usable
        // adapter with its address.
        internal static List<NetworkChoice> Choices()
        {
            var choices = new List<NetworkChoice>
            {
                new NetworkChoice { Address = "", Label = "自动 · 所有网卡 / Auto" }
            };
            // An adapter with several qualifying addresses yields one entry per address, all
            // sharing the adapter's name.
            choices.AddRange(Routes().Select(route => new NetworkChoice
            {
                Address = route.Address.ToString(),
                Label = route.Name + " (" + route.Address + ")"
            }));
            return choices;
        }

        // Wired and wireless Ethernet adapters only.
        private static bool IsLan(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Wireless80211
                || type == NetworkInterfaceType.Ethernet
                || type == NetworkInterfaceType.GigabitEthernet
                || type == NetworkInterfaceType.FastEthernetT
                || type == NetworkInterfaceType.FastEthernetFx
                || type == NetworkInterfaceType.Ethernet3Megabit;
        }

        // Every IPv4 address with a mask on an adapter that is up, leaving out
        // link-local 169.254.x.x addresses.
        private static IEnumerable<Route> Routes()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && IsLan(n.NetworkInterfaceType))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && a.IPv4Mask != null && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(a => new Route { Address = a.Address, Mask = a.IPv4Mask, Name = n.Name }));
        }

        private static IEnumerable<Route> SelectedRoutes()
        {
            var current = selected;
            // An empty pick keeps every route; a pick matching no current address keeps none, so
            // Broadcast then sends nothing.
            return Routes().Where(route => current.Length == 0 || route.Address.ToString() == current);
        }

        // Sends the packet to the directed broadcast address of each selected
        // adapter, from that adapter's own address.
        public static void Broadcast(byte[] packet, int port)
        {
            foreach (var route in SelectedRoutes())
            {
                var mask = route.Mask.GetAddressBytes();
                var directed = new IPAddress(route.Address.GetAddressBytes().Zip(mask, (address, subnet) =>
                    (byte)(address | ~subnet)).ToArray());
                // A send failure on one adapter is ignored and the loop moves on to the next.
                try
                {
                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        socket.EnableBroadcast = true;
                        // Binding to the adapter's own address makes the datagram leave from that
                        // adapter.
                        socket.Bind(new IPEndPoint(route.Address, 0));
                        socket.SendTo(packet, new IPEndPoint(directed, port));
                    }
                }
                catch (SocketException) { }
            }
        }

        // The local address a device can connect to: the reported address when
        // "Auto" is chosen and one of the adapters has it, otherwise the selected
        // adapter that is in the same subnet as the given address.
        public static string FindLocal(string reported, string address)
        {
            var current = selected;
            var routes = Routes().Where(route => current.Length == 0 || route.Address.ToString() == current).ToArray();
            // The reported address is accepted as-is only under Auto and only when some route owns
            // it.
            if (current.Length == 0 && routes.Any(route => route.Address.ToString() == reported))
                return reported;
            // Unparsable or non-IPv4 addresses give null.
            if (!IPAddress.TryParse(address, out IPAddress remote) || remote.AddressFamily != AddressFamily.InterNetwork)
                return null;
            var bytes = remote.GetAddressBytes();
            var match = routes.FirstOrDefault(candidate =>
            {
                var mask = candidate.Mask.GetAddressBytes();
                return bytes.Zip(mask, (ip, bits) => (byte)(ip & bits))
                    .SequenceEqual(candidate.Address.GetAddressBytes().Zip(mask, (ip, bits) => (byte)(ip & bits)));
            });
            // Null when no route shares the subnet.
            return match?.Address.ToString();
        }
    }
}
