using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Cyviro.Net
{
    /// <summary>Tells the games on this local network about each other: a host shouts once a second which game it has open, and listeners
    /// gather what they hear, so nobody has to type an address. A shout carries the version, the game's port, its name, place, cars and people,
    /// and an id that tells the shouting game apart.</summary>
    public sealed class LanBeacon : IDisposable
    {
        /// <summary>The port the games shout and listen on.</summary>
        public const int Port = 7789;

        /// <summary>A game is shouting once a second, so one that stops is forgotten within this long.</summary>
        public const double Forget = 4;

        /// <summary>Marks a shout as one of this game's.</summary>
        const string Magic = "CYVIRO1";

        /// <summary>
        /// Bound to the port only for a listener; an announcer's socket sends from any port.
        /// </summary>
        readonly UdpClient socket;
        readonly List<Found> found = new List<Found>();
        /// <summary>Tells this game's shouts apart from other games', which may share a version.</summary>
        readonly int id = new System.Random().Next(1, int.MaxValue);
        double nextAnnounce;

        /// <summary>The games heard recently, and taken away again once they have said nothing for a while.</summary>
        public IReadOnlyList<Found> Hosts => found;

        /// <summary>The identity this game shouts with, so its own games are left out of the list rather than showing up as a finding of their own.</summary>
        public int Id => id;

        LanBeacon(UdpClient socket)
        {
            this.socket = socket;
        }

        /// <summary>Speaks rather than listens, for someone who opened a game to invite.</summary>
        public static LanBeacon Announcer()
        {
            // Not bound to Port, so it sends but never hears others' shouts.
            return new LanBeacon(new UdpClient { EnableBroadcast = true });
        }

        /// <summary>Listens for games other players have opened. The port is bound for reuse, so another copy of the game on this machine can
        /// listen at the same time.</summary>
        public static LanBeacon Listener()
        {
            var socket = new UdpClient { ExclusiveAddressUse = false, EnableBroadcast = true };
            // The reuse option has to be set before Bind for a second copy on the machine to bind
            // the same port.
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            return new LanBeacon(socket);
        }

        static readonly IPAddress BroadcastAddress =
            IPAddress.TryParse(Environment.GetEnvironmentVariable("CYVIRO_BEACON_ADDRESS"), out var given) ? given : IPAddress.Broadcast;

        /// <summary>Shouts once a second that the game above is open, for as long as it is.</summary>
        public void Announce(double now, ushort gamePort, string name, string version, string place, int cars, int people)
        {
            if (now < nextAnnounce) return;
            // Set from now, not from the previous target, so a long pause between calls never
            // brings a burst of shouts.
            nextAnnounce = now + 1;
            var datagram = Encoding.UTF8.GetBytes(string.Join("|", Magic, Clean(version), gamePort,
                Clean(name), Clean(place), cars, people, id));
            // To the local network's broadcast address (CYVIRO_BEACON_ADDRESS stands in for it where set),
            // and to this machine's own loopback for games opened on it.
            foreach (var address in new[] { BroadcastAddress, IPAddress.Loopback })
            try
            {
                // A send that fails, as on a machine with no network, is ignored so that the
                // loopback shout still goes out.
                socket.Send(datagram, datagram.Length, new IPEndPoint(address, Port));
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>Takes in whatever has been announced since last time, and forgets games that have gone quiet.</summary>
        public void Listen(double now)
        {
            try
            {
                // Reads only what is already queued, so a frame never waits on the socket.
                while (socket.Available > 0)
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var fields = Encoding.UTF8.GetString(socket.Receive(ref sender)).Split('|');
                    // Fields past the eighth are ignored, so a newer shout with more fields still
                    // parses here.
                    if (fields.Length < 8 || fields[0] != Magic) continue;
                    // A shout whose port or id does not parse is skipped whole, rather than listed
                    // with a zero.
                    if (!ushort.TryParse(fields[2], out var port)) continue;
                    if (!int.TryParse(fields[7], out var host)) continue;
                    var entry = found.Find(f => f.Id == host);
                    if (entry == null) found.Add(entry = new Found { Id = host });
                    // A shout heard over the loopback does not replace an address the game was already heard on.
                    var address = sender.Address.ToString();
                    // The first shout heard over the loopback still gives an address, so a game on
                    // this machine can be found with no network.
                    if (entry.Address.Length == 0 || !IPAddress.IsLoopback(sender.Address)) entry.Address = address;
                    entry.Port = port;
                    entry.Version = fields[1];
                    entry.Name = fields[3];
                    entry.Place = fields[4];
                    // A count that fails to parse leaves zero.
                    int.TryParse(fields[5], out entry.Cars);
                    int.TryParse(fields[6], out entry.People);
                    entry.Heard = now;
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Runs even after a socket error, so a game that went quiet still drops out of the
            // list.
            found.RemoveAll(f => now - f.Heard > Forget);
        }

        public void Dispose()
        {
            socket.Dispose();
        }

        /// <summary>The address a game opened on this machine can be joined on from another one: the one the others on its network can reach,
        /// rather than the loopback address the machine's own games are joined on. Null on a machine with no such network at all.</summary>
        public static string LocalAddress()
        {
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    // The first IPv4 address of the first adapter that is up is taken; IPv6
                    // addresses are skipped.
                    foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(address.Address))
                            return address.Address.ToString();
                }
            }
            catch (NetworkInformationException)
            {
            }
            catch (NotSupportedException)
            {
            }
            return null;
        }

        /// <summary>Replaces | in a field with /, since the fields of a shout are split on it.</summary>
        static string Clean(string text) => (text ?? "").Replace('|', '/');

        /// <summary>One game another player has opened, as heard about recently.</summary>
        public sealed class Found
        {
            public string Address = "";
            public ushort Port;
            public string Name = "";
            public string Version = "";
            public string Place = "";
            public int Cars;
            public int People;
            public int Id;
            public double Heard;
        }
    }
}
