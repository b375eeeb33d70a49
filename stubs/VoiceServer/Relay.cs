// Stand-in do servidor de voz do jogo: o relay binario dos protocolos 1 e 2.
// Repassa o audio selado como veio: os jogadores dividem a chave da sala.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VoiceServer;

sealed class Relay(Tickets tickets)
{
    private sealed class Peer(WebSocket socket, Grant grant, uint id)
    {
        public readonly WebSocket Socket = socket;
        public readonly SemaphoreSlim Send = new(1, 1);
        public readonly uint Id = id;
        public readonly Grant Grant = grant;
        // protocolo 1: so a sala do mundo (canal 0); protocolo 2: so a chamada (canal 3)
        public readonly int Channel = grant.Protocol == 2 ? 3 : 0;
        public byte Tx, Rx;
        public int X, Y;
        public long ExpiresAt = grant.ExpiresAt, LastAudio;
    }

    private readonly object _gate = new();
    private readonly Dictionary<uint, Peer> _peers = new();

    public async Task ServeAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var first = await ReceiveAsync(socket, 65536);
        if (first is not { Data: [0, ..] } || first.Value.Type != WebSocketMessageType.Binary)
        {
            await FailAsync(socket, "hello_expected", "o primeiro pacote deve ser o hello");
            return;
        }
        var hello = JsonNode.Parse(first.Value.Data.AsSpan(1));
        var grant = tickets.Redeem(hello?["ticket"]?.GetValue<string>());
        if (grant == null || grant.Protocol != (hello!["protocol"]?.GetValue<int>() ?? 1))
        {
            await FailAsync(socket, "bad_ticket", "ticket desconhecido ou ja usado");
            return;
        }
        var peer = new Peer(socket, grant, grant.Protocol == 2 ? grant.Id : tickets.Id(null))
        {
            Rx = (byte)(hello["rx"]?.GetValue<int>() ?? 0)
        };
        await SendAsync(peer, Packet(128, new JsonObject { ["id"] = peer.Id, ["prox"] = 8 }));
        lock (_gate)
        {
            if (_peers.Remove(peer.Id, out var old))
                old.Socket.Abort();
            _peers[peer.Id] = peer;
        }
        await PublishRosterAsync(peer.Grant.Group);
        try
        {
            while (await ReceiveAsync(socket, 65536) is { } message)
            {
                if (grant.Protocol == 2 && Tickets.Now >= peer.ExpiresAt)
                {
                    await FailAsync(socket, "ticket_expired", "ticket vencido sem reautorizacao");
                    return;
                }
                if (message.Type == WebSocketMessageType.Binary && message.Data.Length > 0)
                    await HandleAsync(peer, message.Data);
            }
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or System.Text.Json.JsonException) { }
        finally
        {
            lock (_gate)
                if (_peers.TryGetValue(peer.Id, out var current) && current == peer)
                    _peers.Remove(peer.Id);
            await PublishRosterAsync(peer.Grant.Group);
        }
    }

    private async Task HandleAsync(Peer peer, byte[] data)
    {
        switch (data[0])
        {
            case 1 when data.Length > 5 && data[1] == peer.Channel && (peer.Tx >> peer.Channel & 1) != 0:
                peer.LastAudio = Tickets.Now;
                foreach (var listener in Room(peer.Grant.Group))
                {
                    if (listener == peer || (listener.Rx >> peer.Channel & 1) == 0)
                        continue;
                    // type, canal, remetente, seq, dx, dy, 0, pacote selado
                    var packet = new byte[13 + data.Length - 5];
                    packet[0] = 129;
                    packet[1] = data[1];
                    BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(2), peer.Id);
                    packet[6] = data[2];
                    packet[7] = data[3];
                    BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(8), Offset(peer.X - listener.X));
                    BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(10), Offset(peer.Y - listener.Y));
                    data.AsSpan(5).CopyTo(packet.AsSpan(13));
                    await SendAsync(listener, packet);
                }
                break;
            case 2 when data.Length >= 10:
                peer.X = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
                peer.Y = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(5));
                break;
            case 3 when data.Length >= 3:
                peer.Tx = data[1];
                peer.Rx = data[2];
                await PublishRosterAsync(peer.Grant.Group);
                break;
            case 4 when data.Length >= 9:
                var pong = new byte[17];
                pong[0] = 131;
                data.AsSpan(1, 8).CopyTo(pong.AsSpan(1));
                BinaryPrimitives.WriteInt64LittleEndian(pong.AsSpan(9), Tickets.Now);
                await SendAsync(peer, pong);
                break;
            case 5 when peer.Grant.Protocol == 2:
                var request = JsonNode.Parse(data.AsSpan(1));
                var grant = tickets.Redeem(request?["ticket"]?.GetValue<string>());
                if (grant == null || grant.Protocol != 2 || grant.Id != peer.Id || grant.Group != peer.Grant.Group)
                {
                    await FailAsync(peer.Socket, "bad_ticket", "reautorizacao com ticket invalido");
                    break;
                }
                peer.ExpiresAt = grant.ExpiresAt;
                await SendAsync(peer, Packet(133, new JsonObject
                {
                    ["protocol"] = 2, ["id"] = peer.Id, ["requestId"] = request!["requestId"]?.GetValue<string>(),
                    ["membershipRevision"] = grant.Revision, ["expiresAt"] = grant.ExpiresAt / 1000
                }));
                break;
        }
    }

    private Peer[] Room(string group)
    {
        lock (_gate)
            return _peers.Values.Where(p => p.Grant.Group == group).ToArray();
    }

    /// <summary>Cada um recebe os outros da sala que ouvem ou falam no canal que ele ouve.</summary>
    private async Task PublishRosterAsync(string group)
    {
        var room = Room(group);
        foreach (var listener in room)
        {
            var peers = new JsonArray();
            foreach (var other in room)
            {
                int bit = 1 << other.Channel;
                if (other != listener && ((other.Rx | other.Tx) & bit) != 0 && (listener.Rx & bit) != 0)
                    peers.Add(new JsonObject
                    {
                        ["id"] = other.Id, ["n"] = other.Grant.Name, ["c"] = other.Channel,
                        ["s"] = Tickets.Now - other.LastAudio < 500 ? 1 : 0, ["m"] = (other.Tx & bit) == 0 ? 1 : 0
                    });
            }
            await SendAsync(listener, Packet(130, new JsonObject { ["peers"] = peers }));
        }
    }

    private static short Offset(int value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    private static byte[] Packet(byte kind, JsonObject json)
    {
        var body = Encoding.UTF8.GetBytes(json.ToJsonString());
        var packet = new byte[body.Length + 1];
        packet[0] = kind;
        body.CopyTo(packet, 1);
        return packet;
    }

    private static async Task FailAsync(WebSocket socket, string code, string message)
    {
        try
        {
            await socket.SendAsync(Packet(132, new JsonObject { ["code"] = code, ["msg"] = message }),
                WebSocketMessageType.Binary, true, CancellationToken.None);
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, CancellationToken.None);
        }
        catch (WebSocketException) { }
    }

    private static async Task SendAsync(Peer peer, byte[] packet)
    {
        await peer.Send.WaitAsync();
        try { await peer.Socket.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { peer.Send.Release(); }
    }

    /// <summary>Le uma mensagem inteira; null quando o outro lado fecha.</summary>
    public static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket, int limit,
        CancellationToken token = default)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var result = await socket.ReceiveAsync(chunk, token);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            buffer.Write(chunk, 0, result.Count);
            if (buffer.Length > limit)
                throw new WebSocketException("mensagem grande demais");
            if (result.EndOfMessage)
                return (result.MessageType, buffer.ToArray());
        }
    }
}
