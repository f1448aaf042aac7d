using System;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;

namespace Cyviro.Net
{
    /// <summary>Hands the Relay network the sessions package sets up to the game's own link when a session starts, and tells the session when
    /// it stops.</summary>
    internal sealed class RelayHandler : INetworkHandler
    {
        readonly NetSession session;

        public RelayHandler(NetSession session) { this.session = session; }

        public Task StartAsync(NetworkConfiguration configuration)
        {
            // The session is set up WithRelayNetwork, so any other network type means an options
            // mismatch and is refused.
            if (configuration.Type != NetworkType.Relay) throw new InvalidOperationException($"Online matches run over Relay, not {configuration.Type}.");
            // Anything but a client, so host and server roles both start the link as its host.
            session.Attach(NetLink.Relay(configuration.RelayServerData, configuration.Role != NetworkRole.Client));
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            session.Stopped();
            return Task.CompletedTask;
        }
    }
}
