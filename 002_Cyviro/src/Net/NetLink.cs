/*
 * Wraps one Unity Transport driver as a listening host, a direct client or a relay endpoint, and
 * addresses each connection by its index in a list. Poll runs the driver, accepts new connections
 * on the host and drains each connection's events. Data and disconnects are delayed by simulated
 * lag and jitter in a held queue, then released in time order as Received or Disconnected.
 * Connected fires at once, without delay. Send and Broadcast write to a reliable or unreliable
 * sequenced pipeline, and Flush pushes what was queued.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;

namespace Cyviro.Net
{
    // Every message that crosses the connection passes through Unity Transport.
    public sealed class NetLink : IDisposable
    {
        public const ushort DefaultPort = 7788;

        public bool IsHost { get; }

        /// <summary>
        /// LagSeconds is round-trip lag: half of it delays each arrival, and jitter adds a uniform
        /// extra of up to JitterSeconds.
        /// </summary>
        public float LagSeconds;
        public float JitterSeconds;
        private NetworkDriver driver;
        /// <summary>
        /// A peer's index is its position here. Dropped entries become default instead of being
        /// removed, so the other indices stay valid.
        /// </summary>
        private readonly List<NetworkConnection> peers = new List<NetworkConnection>();
        private readonly NetworkPipeline reliable;
        private readonly NetworkPipeline unreliable;
        private readonly List<Held> held = new List<Held>();
        private readonly List<Held> due = new List<Held>();
        /// <summary>
        /// Per peer, the latest release time given to a reliable message, used to keep reliable
        /// delivery in order.
        /// </summary>
        private readonly Dictionary<int, double> lastReliable = new Dictionary<int, double>();
        /// <summary>
        /// A fixed seed makes the jitter sequence repeat from run to run.
        /// </summary>
        private readonly Random random = new Random(DefaultPort);
        /// <summary>
        /// Grows with every held message and breaks ties between equal release times.
        /// </summary>
        private long arrivals;
        /// <summary>
        /// Static, so it only affects links constructed after it is set.
        /// </summary>
        public static float LossPercent;

        private NetLink(bool host, NetworkSettings? settings = null)
        {
            IsHost = host;
            var parameters = settings ?? default;
            // Only the loss percentage is simulated; every other simulator parameter is zero.
            if (LossPercent > 0) parameters.WithNetworkSimulatorParameters(0, LossPercent, 0, 0, 0, 0);
            driver = settings != null || LossPercent > 0 ? NetworkDriver.Create(parameters) : NetworkDriver.Create();
            reliable = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
            unreliable = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        }

        public static NetLink Host(ushort port)
        {
            var link = new NetLink(true);
            // Listen is attempted only if Bind succeeded.
            if (link.driver.Bind(NetworkEndpoint.AnyIpv4.WithPort(port)) != 0 || link.driver.Listen() != 0)
            {
                link.Dispose();
                throw new InvalidOperationException($"Cannot listen on port {port}.");
            }
            return link;
        }

        public static NetLink Join(string address, ushort port)
        {
            var link = new NetLink(false);
            // A client's single peer is index 0; Connected is raised later, when Poll pops its
            // Connect event.
            link.peers.Add(link.driver.Connect(NetworkEndpoint.Parse(address, port)));
            return link;
        }

        // Over the internet: both ends meet on a relay allocation.
        public static NetLink Relay(RelayServerData data, bool host)
        {
            var parameters = new NetworkSettings();
            parameters.WithRelayParameters(ref data);
            var link = new NetLink(host, parameters);
            // Both ends bind; only the host listens, the other connects to the
            // relay endpoint.
            if (link.driver.Bind(NetworkEndpoint.AnyIpv4) != 0 || (host && link.driver.Listen() != 0))
            {
                link.Dispose();
                throw new InvalidOperationException("Cannot open a connection through Unity Relay.");
            }
            if (!host) link.peers.Add(link.driver.Connect(data.Endpoint));
            return link;
        }

        public int PeerCount => peers.Count;
        public bool IsConnected(int peer) => peer >= 0 && peer < peers.Count
            && peers[peer].IsCreated && driver.GetConnectionState(peers[peer]) == NetworkConnection.State.Connected;
        public event Action<int> Connected;
        public event Action<int> Disconnected;
        public event Action<int, byte[]> Received;

        public void Drop(int peer)
        {
            if (peer < 0 || peer >= peers.Count || !peers[peer].IsCreated) return;
            driver.Disconnect(peers[peer]);
            // No Disconnected event is raised for a local drop, and Poll skips the emptied slot.
            peers[peer] = default;
        }

        public void Poll(double now)
        {
            driver.ScheduleUpdate().Complete();
            // The host appends each accepted connection, so its index is the count before the add.
            if (IsHost) for (NetworkConnection connection; (connection = driver.Accept()).IsCreated;)
            {
                peers.Add(connection);
                Connected?.Invoke(peers.Count - 1);
            }
            for (var i = 0; i < peers.Count; i++)
            {
                var connection = peers[i];
                if (!connection.IsCreated) continue;
                var dropped = false;
                while (true)
                {
                    var type = driver.PopEventForConnection(peers[i], out var stream, out var pipeline);
                    if (type == NetworkEvent.Type.Empty) break;
                    if (type == NetworkEvent.Type.Data)
                    {
                        var bytes = new byte[stream.Length];
                        stream.ReadBytes(bytes);
                        // The pipeline a message arrived on decides whether Hold keeps it in
                        // order.
                        Hold(now, i, bytes, pipeline == reliable);
                    }
                    else if (type == NetworkEvent.Type.Connect) Connected?.Invoke(i);
                    else if (type == NetworkEvent.Type.Disconnect)
                    {
                        dropped = true;
                        break;
                    }
                }
                if (!dropped) continue;
                peers[i] = default;
                // A disconnect is held as null data and counted as reliable, so it is released no
                // earlier than that peer's earlier reliable messages.
                Hold(now, i, null, true);
            }
            Release(now);
        }

        public bool Send(int peer, byte[] data, int length, bool reliably)
        {
            if (!IsConnected(peer)) return false;
            if (driver.BeginSend(reliably ? reliable : unreliable, peers[peer], out var writer) != 0) return false;
            // WriteBytes fails when the payload does not fit the writer, and AbortSend then gives
            // up the send.
            if (!writer.WriteBytes(data.AsSpan(0, length)))
            {
                driver.AbortSend(writer);
                return false;
            }
            return driver.EndSend(writer) >= 0;
        }

        // One connection's reliable messages keep their order, measured or not.
        private void Hold(double now, int peer, byte[] data, bool reliably)
        {
            // With LagSeconds 0.2 and JitterSeconds 0.05 at now 1.0, the release time falls
            // between 1.10 and 1.15.
            var at = now + LagSeconds / 2 + JitterSeconds * random.NextDouble();
            // If the previous reliable message releases at 1.30 and this one computes 1.25, it is
            // moved to 1.30. The Order field then keeps arrival order.
            if (reliably && lastReliable.TryGetValue(peer, out var released) && at < released) at = released;
            if (reliably) lastReliable[peer] = at;
            held.Add(new Held {At = at, Order = arrivals++, Peer = peer, Data = data});
        }

        private void Release(double now)
        {
            due.Clear();
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (var i = held.Count - 1; i >= 0; i--)
                if (held[i].At <= now)
                {
                    due.Add(held[i]);
                    held.RemoveAt(i);
                }
            if (due.Count == 0) return;
            // Sorts by release time, then by arrival order, because the backward scan collected
            // messages out of order.
            due.Sort((a, b) => a.At != b.At ? a.At.CompareTo(b.At) : a.Order.CompareTo(b.Order));
            foreach (var message in due)
                if (message.Data == null) Disconnected?.Invoke(message.Peer);
                else Received?.Invoke(message.Peer, message.Data);
        }

        // Push what was queued this frame.
        public void Flush() { if (driver.IsCreated) driver.ScheduleUpdate().Complete(); }

        public void Broadcast(byte[] data, int length, bool reliably)
        {
            // Send returns false for empty or unconnected slots; the results are ignored here.
            for (var i = 0; i < peers.Count; i++) Send(i, data, length, reliably);
        }

        public void Dispose()
        {
            // Messages still held are discarded without raising events.
            for (var i = 0; i < peers.Count; i++) if (peers[i].IsCreated && driver.IsCreated) driver.Disconnect(peers[i]);
            if (driver.IsCreated)
            {
                driver.ScheduleUpdate().Complete();
                driver.Dispose();
            }
        }

        /// <summary>
        /// A null Data marks a disconnect, not a message.
        /// </summary>
        private struct Held { public double At; public long Order; public int Peer; public byte[] Data; }
    }
}
