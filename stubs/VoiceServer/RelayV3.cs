// Stand-in do servidor de voz do jogo: o relay do protocolo 3 (/voice3). Manda a cada
// jogador o estado do mundo (sala, chave, colegas) e repassa os pacotes GV3A sem abri-los.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VoiceServer;

sealed class RelayV3(Tickets tickets)
{
    private static readonly string[] Names = ["world", "party", "guild", "private"];

    private sealed class Peer(WebSocket socket, Grant grant)
    {
        public readonly WebSocket Socket = socket;
        public readonly SemaphoreSlim Send = new(1, 1);
        public readonly Grant Grant = grant;
        public readonly string Lease = Tickets.Hex(16), Prefix = Tickets.Hex(8);
        public long Revision, ConfigRevision;
        public string[] Rx = [];
        public string? Tx;
    }

    private readonly object _gate = new();
    private readonly Dictionary<uint, Peer> _peers = new();
    private readonly Dictionary<string, (string Room, string Secret)> _rooms = new();

    public async Task ServeAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        using var enroll = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var first = await Relay.ReceiveAsync(socket, 4096, enroll.Token);
        var hello = first is { Type: WebSocketMessageType.Text } ? JsonNode.Parse(first.Value.Data) : null;
        var grant = hello?["t"]?.GetValue<string>() == "hello" && hello["v"]?.GetValue<int>() == 3
            ? tickets.Redeem(hello["ticket"]?.GetValue<string>()) : null;
        if (grant is not { Protocol: 3 } || Tickets.Now > grant.Issued + Tickets.RedeemSeconds * 1000L)
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad_ticket", CancellationToken.None);
            return;
        }
        var peer = new Peer(socket, grant);
        lock (_gate)
        {
            if (_peers.Remove(grant.Id, out var old))
                old.Socket.Abort();
            _peers[grant.Id] = peer;
            if (!_rooms.ContainsKey(grant.Group))
                _rooms[grant.Group] = (Tickets.Hex(16), Tickets.Hex(32));
        }
        await PublishAsync(grant.Group);
        try
        {
            while (await Relay.ReceiveAsync(socket, 262_144) is { } message)
            {
                if (message.Type == WebSocketMessageType.Binary)
                    await ForwardAsync(peer, message.Data);
                else if (JsonNode.Parse(message.Data) is { } json && json["t"]?.GetValue<string>() == "config")
                {
                    lock (_gate)
                    {
                        peer.Rx = json["rx"]!.AsArray().Select(name => name!.GetValue<string>()).Where(Names.Contains).ToArray();
                        peer.Tx = json["tx"]?.GetValue<string>();
                        peer.ConfigRevision = Math.Max(peer.ConfigRevision, json["revision"]!.GetValue<long>());
                    }
                    await PublishAsync(grant.Group);
                }
                // "ack": o estado foi aceito; nada a fazer
            }
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or System.Text.Json.JsonException) { }
        finally
        {
            lock (_gate)
                if (_peers.TryGetValue(grant.Id, out var current) && current == peer)
                    _peers.Remove(grant.Id);
            await PublishAsync(grant.Group);
        }
    }

    /// <summary>Confere remetente, lease e canal de fala; entrega a quem ouve o canal no mesmo mundo.</summary>
    private async Task ForwardAsync(Peer peer, byte[] packet)
    {
        if (packet.Length is < 73 or > 472 || !packet.AsSpan(0, 4).SequenceEqual("GV3A"u8) ||
            !packet.AsSpan(20, 16).SequenceEqual(Convert.FromHexString(peer.Lease)) ||
            BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(40)) != peer.Grant.Id ||
            packet[52] > 3 || Names[packet[52]] != peer.Tx)
            return;
        foreach (var listener in World(peer.Grant.Group))
            if (listener != peer && listener.Rx.Contains(peer.Tx))
                await SendAsync(listener, packet);
    }

    private Peer[] World(string world)
    {
        lock (_gate)
            return _peers.Values.Where(p => p.Grant.Group == world).ToArray();
    }

    /// <summary>Manda a cada jogador do mundo o seu estado, com revisao crescente.</summary>
    private async Task PublishAsync(string world)
    {
        foreach (var peer in World(world))
        {
            await peer.Send.WaitAsync();
            try
            {
                string state;
                lock (_gate)
                {
                    var (room, secret) = _rooms[world];
                    var peers = new JsonArray();
                    foreach (var other in _peers.Values.Where(p => p.Grant.Group == world && p != peer))
                        peers.Add(new JsonObject
                        {
                            ["sender"] = other.Grant.Id, ["lease"] = other.Lease, ["prefix"] = other.Prefix,
                            ["name"] = other.Grant.Name, ["channels"] = new JsonArray("world"),
                            ["rx"] = new JsonArray(other.Rx.Select(name => (JsonNode?)name).ToArray()),
                            ["tx"] = other.Tx, ["speaking"] = null, ["x"] = 100, ["y"] = 100, ["z"] = 7
                        });
                    state = new JsonObject
                    {
                        ["t"] = "state", ["v"] = 3, ["worldId"] = world, ["boot"] = tickets.Boot,
                        ["session"] = peer.Grant.Session, ["sender"] = peer.Grant.Id,
                        ["lease"] = peer.Lease, ["prefix"] = peer.Prefix, ["revision"] = ++peer.Revision,
                        ["expiresInMs"] = Math.Clamp(peer.Grant.ExpiresAt - Tickets.Now, 1, 60_000),
                        ["configRevision"] = peer.ConfigRevision, ["x"] = 100, ["y"] = 100, ["z"] = 7,
                        ["rooms"] = new JsonObject
                        {
                            ["world"] = new JsonObject { ["room"] = room, ["secret"] = secret, ["epoch"] = 1 }
                        },
                        ["peers"] = peers
                    }.ToJsonString();
                }
                await peer.Socket.SendAsync(Encoding.UTF8.GetBytes(state), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            finally { peer.Send.Release(); }
        }
    }

    private static async Task SendAsync(Peer peer, byte[] packet)
    {
        await peer.Send.WaitAsync();
        try { await peer.Socket.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { peer.Send.Release(); }
    }
}
