/*
 * Runs one voice connection for the game client: it asks an HTTP endpoint for a ticket, room
 * hashes and room keys, then either hands a protocol-3 grant to a V3Link or opens its own
 * WebSocket relay session. RunAsync loops authorize, connect and pump with an exponential backoff,
 * and MaintenanceAsync renews the ticket before expiry alongside the receive loop. Outgoing Opus
 * frames arrive from the AudioEngine event, are sealed with the current room key and sent through
 * a shared send gate. Incoming audio is opened with the same keys and delivered unless its channel
 * is not listened to or its speaker is muted. A generation counter, bumped on every disconnect and
 * key swap, together with the crypto lock, lets stale sends and frames be recognized.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace DalveRel;

/// Maintains the authorized WebSocket session and encrypts audio.
sealed class RelayLink : IAsyncDisposable
{
    /// <summary>
    /// Used for plain ticket requests; protocol-2 and protocol-3 requests use HttpV2, which refuses
    /// redirects and times out after 5 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly HttpClient HttpV2 = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// The RunAsync loop started by ConnectAsync; DisconnectCoreAsync awaits it before resetting
    /// the shared state.
    /// </summary>
    private Task? _runTask;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// True while a protocol-2 in-band reauthorization is pending; OnFrameEncoded sends no audio
    /// until AuthorizeAsync commits the new ticket or a disconnect clears it.
    /// </summary>
    private volatile bool _reauthorizing;
    private TaskCompletionSource<JsonNode>? _reauthAck;
    private string _reauthRequest = "";
    private uint _expectedPeerId;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Number of audio sends in flight, capped at 4 by OnFrameEncoded; DisposeAsync waits for it to
    /// reach zero.
    /// </summary>
    private int _pendingAudio;
    /// <summary>
    /// Incremented on each disconnect and each committed ticket, so a send that captured an older
    /// value can be told apart from the current epoch.
    /// </summary>
    private long _generation;
    private Dictionary<VoiceChannel, string> _rooms = new();
    private readonly Dictionary<string, RoomCrypto> _crypto = new();
    private readonly object _cryptoGate = new();
    private readonly object _muteGate = new();
    private HashSet<uint> _mutedSpeakers = new();
    /// <summary>
    /// Changes only when the muted set really changes; HandleAudio compares it before and after
    /// decryption.
    /// </summary>
    private long _muteRevision;
    private V3Grant? _v3Grant;
    private V3Link? _v3;
    /// <summary>
    /// Once a protocol-3 grant has been received, a later non-3 ticket response is rejected;
    /// ConnectAsync keeps this across reconnects for the same identity.
    /// </summary>
    private bool _v3Required;

    private readonly VoiceState _state;
    private readonly AudioEngine _audio;

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _life;
    private SessionInfo? _session;

    /// <summary>
    /// Outgoing audio sequence; it wraps from 65535 to 0 as a ushort.
    /// </summary>
    private ushort _sequence;
    /// <summary>
    /// Deadline on the Environment.TickCount64 clock, in milliseconds, not wall time.
    /// </summary>
    private long _ticketExpiry;
    private long _ticketLifetimeMs;
    private long _lastPingSent;
    private int _decryptFails;
    private long _lastDecryptLog;
    /// <summary>
    /// Hash of the last sent position; int.MinValue forces the next position to be sent after a new
    /// hello.
    /// </summary>
    private int _lastPos = int.MinValue;

    public LinkState State { get; private set; }
    public string StatusMessage { get; private set; } = "";
    public int PingMs { get; private set; }
    public uint SelfId { get; private set; }
    public string? RosterJson { get; private set; }
    public int Prox { get; private set; } = 8;
    public bool Connected => State == LinkState.Online;

    /// Peers whose received audio must not leave this computer.
    public void SetMutedSpeakers(IEnumerable<uint> speakers)
    {
        // Id 0 is dropped from the set before it is compared or stored.
        var next = speakers.Where(id => id != 0).ToHashSet();
        lock (_muteGate)
        {
            // Ids that are in the new set but were not muted before; their state in the audio
            // engine is forgotten.
            var removed = next.Except(_mutedSpeakers).ToArray();
            // Bumping only on a real change keeps in-flight HandleAudio calls from discarding
            // packets when the same set is applied again.
            if (!next.SetEquals(_mutedSpeakers)) Interlocked.Increment(ref _muteRevision);
            _mutedSpeakers = next;
            foreach (var id in removed) _audio.Forget(id);
        }
    }

    private bool IsMuted(uint speaker)
    {
        lock (_muteGate) return _mutedSpeakers.Contains(speaker);
    }
    public event Action? Changed;
    public event Action? SessionExpired;

    private string Ticket { get; set; } = "";
    private RelayEndpoint Relay { get; set; } = new("", 0, "/voice", false);

    public RelayLink(VoiceState state, AudioEngine audio)
    {
        _state = state;
        _audio = audio;
        _audio.FrameEncoded += OnFrameEncoded;
    }

    /// Requests credentials and opens the encrypted audio link.
    public async Task ConnectAsync(SessionInfo session)
    {
        if (!V2Policy.ValidSession(session)) throw new InvalidDataException("invalid voice session");

        // The lifecycle gate serializes connect, disconnect and dispose so that only one RunAsync
        // loop is alive at a time.
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // DisconnectCoreAsync clears _v3Required, so the value is computed first and restored
            // after; the downgrade refusal survives a reconnect only when the identity is
            // unchanged.
            var retainV3 = _v3Required && _session is not null && V2Policy.SameIdentity(_session, session);
            await DisconnectCoreAsync().ConfigureAwait(false);
            _v3Required = retainV3;
            _session = session;
            var cancellation = new CancellationTokenSource();
            _life = cancellation;
            var token = cancellation.Token;
            // The loop runs on the thread pool; ConnectAsync returns once it has started, not once
            // the link is online.
            _runTask = Task.Run(() => RunAsync(token));
        }
        finally { _lifecycleGate.Release(); }
    }

    /// <summary>
    /// Swaps in a fresher session for the same identity without reconnecting; it returns false when
    /// no loop is active, the state is Idle or Failed, or the identity differs.
    /// </summary>
    public bool TryRefreshSession(SessionInfo session)
    {
        var current = _session;
        if (current is null || _life is null || State is not (LinkState.Authorizing or LinkState.Connecting or LinkState.Online))
            return false;
        if (!V2Policy.ValidSession(session) || !V2Policy.SameIdentity(current, session)) return false;
        _session = session;
        // A changed nonce asks a running V3Link to renew its grant; the relay path picks up the
        // new session at its next AuthorizeAsync.
        if (session.Nonce != current.Nonce) _v3?.RequestRenewal();
        return true;
    }

    public async Task DisconnectAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try { await DisconnectCoreAsync().ConfigureAwait(false); }
        finally { _lifecycleGate.Release(); }
    }

    private async Task DisconnectCoreAsync()
    {
        // Transmit permission is invalidated and the generation bumped before anything is closed,
        // so frames and sends that captured the old epoch are already stale.
        _state.InvalidateTransmit();
        Interlocked.Increment(ref _generation);
        SetState(LinkState.Idle, "");
        var life = _life;
        _life = null;
        // Cancelling the lifetime token stops RunAsync, MaintenanceAsync and the pending
        // reauthorization wait.
        life?.Cancel();
        _v3?.RequestRenewal();
        var socket = _socket;
        _socket = null;
        _reauthAck?.TrySetCanceled();
        if (socket is not null)
        {
            try
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                if (socket.State == WebSocketState.Open)
                {
                    // Close is sent under the send gate so it cannot interleave with an audio or
                    // control send; the 2 s token bounds both the wait and the close.
                    await _sendGate.WaitAsync(close.Token).ConfigureAwait(false);
                    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", close.Token).ConfigureAwait(false); }
                    finally { _sendGate.Release(); }
                }
            }
            catch { }
            // Abort runs even after a clean close or a timeout, so the receive loop ends at once.
            socket.Abort();
        }
        if (_runTask is not null)
        {
            // Only cancellation is swallowed; any other failure from the loop propagates to the
            // caller of DisconnectAsync.
            try { await _runTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
            _runTask = null;
        }
        socket?.Dispose();
        _session = null;
        SelfId = 0;
        RosterJson = null;
        _expectedPeerId = 0;
        _reauthorizing = false;
        _v3Grant = null;
        _v3Required = false;
        SetMutedSpeakers(Array.Empty<uint>());
        List<RoomCrypto> previousCrypto;
        // Keys are detached under the crypto lock and disposed outside it, so a concurrent Open or
        // Seal never sees a disposed key.
        lock (_cryptoGate) { previousCrypto = _crypto.Values.ToList(); _crypto.Clear(); _rooms = new(); }
        foreach (var previous in previousCrypto) previous.Dispose();
        life?.Dispose();
        SetState(LinkState.Idle, "");
    }

    private async Task RunAsync(CancellationToken token)
    {
        // Backoff in seconds: failures wait 2, 4, 8, 16, 30, 30 and so on, and it resets to 2
        // after a socket opens or a V3 run returns.
        var backoff = 2;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!await AuthorizeAsync(token).ConfigureAwait(false))
                {
                    await Task.Delay(TimeSpan.FromSeconds(backoff), token).ConfigureAwait(false);
                    backoff = Math.Min(backoff * 2, 30);
                    continue;
                }
                // A protocol-3 grant from AuthorizeAsync takes over; the relay WebSocket is not
                // opened for that pass.
                if (_v3Grant is { } v3Grant)
                {
                    await RunV3Async(v3Grant, token).ConfigureAwait(false);
                    backoff = 2;
                    continue;
                }

                await OpenSocketAsync(token).ConfigureAwait(false);
                backoff = 2;
                // PumpAsync returns or throws when the socket stops being open, and then the lost
                // socket is disposed below before the next backoff.
                await PumpAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                // A non-cancellation error marks the link Failed, and the loop retries after the
                // backoff delay.
                SetState(LinkState.Failed, error.Message);
                Log.Warn($"relay caiu: {error.Message}");
            }

            var lost = _socket;
            _socket = null;
            if (lost is not null) lost.Abort();
            lost?.Dispose();
            if (token.IsCancellationRequested) return;
            try { await Task.Delay(TimeSpan.FromSeconds(backoff), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            backoff = Math.Min(backoff * 2, 30);
        }
    }

    public async Task SendPositionAsync(int x, int y, int z)
    {
        // Positions are not sent once protocol 3 has been granted, and not before the welcome
        // packet sets the state Online.
        if (_v3Required) return;
        if (!Connected) return;
        // Cheap change detector: an unchanged position produces the same hash and is not resent; a
        // differing position with an equal hash is skipped too.
        var hash = x * 73856093 ^ y * 19349663 ^ z * 83492791;
        if (hash == _lastPos) return;
        _lastPos = hash;
        // Layout: byte 0 is type 2, bytes 1–4 are x and bytes 5–8 are y in machine byte order, and
        // byte 9 holds only the low byte of z.
        var payload = new byte[10];
        payload[0] = 2;
        BitConverter.TryWriteBytes(payload.AsSpan(1, 4), x);
        BitConverter.TryWriteBytes(payload.AsSpan(5, 4), y);
        payload[9] = (byte)z;
        await SendRawAsync(payload, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task SendStateAsync(CancellationToken token)
    {
        if (_v3 is { } v3)
        {
            await v3.ConfigureAsync(token).ConfigureAwait(false);
            return;
        }
        if (_socket is not { State: WebSocketState.Open }) return;
        // State packet type 3 carries the transmit and receive channel masks.
        await SendRawAsync([3, _state.TxMask, _state.RxMask], token).ConfigureAwait(false);
    }

    // ---- connection ----

    private async Task RunV3Async(V3Grant grant, CancellationToken token)
    {
        SetState(LinkState.Connecting, "");
        V3Link? link = null;
        // Each callback checks that _v3 still refers to this link, so a link being torn down
        // cannot deliver audio or set the roster after it is replaced.
        link = new V3Link(_state, grant.World, grant.Self, grant.Boot, grant.Session, grant.TtlMs, IsMuted,
            (sender, channel, opus, dx, dy) =>
            {
                // The mute set and the listening check are read under the mute lock, and the
                // proximity passed with the audio is fixed at 8.
                lock (_muteGate)
                    if (ReferenceEquals(_v3, link) && !_mutedSpeakers.Contains(sender) && _state.Listening(channel))
                        _audio.Deliver(sender, channel, opus, dx, dy, 8);
            }, _audio.Forget, (self, roster) =>
            {
                if (!ReferenceEquals(_v3, link) || token.IsCancellationRequested) return;
                SelfId = self; Prox = 8; RosterJson = roster; SetState(LinkState.Online, "");
            });
        _v3 = link;
        try { await link.RunAsync(new Uri("wss://voice.example/voice3"), grant.Ticket, token).ConfigureAwait(false); }
        finally { _v3 = null; await link.DisposeAsync().ConfigureAwait(false); RosterJson = "{\"peers\":[]}"; SelfId = 0; }
    }

    private async Task<bool> AuthorizeAsync(CancellationToken token)
    {
        var session = _session;
        if (session is null || session.Nonce.Length == 0)
        {
            SetState(LinkState.Failed, "sem sessao do jogo");
            return false;
        }
        // A warm call is a renewal while already online; failures then leave the visible state
        // untouched and are only logged.
        var warm = State == LinkState.Online;
        if (!warm) SetState(LinkState.Authorizing, "");

        JsonNode? body;
        var requestStarted = Environment.TickCount64;
        // Protocol 3 is offered only for sessions not pinned to protocol 2 whose API is supported
        // by V3Policy; the request gains a protocol field and a capabilities list.
        var requestV3 = session.Protocol != 2 && V3Policy.Supported(session.Api);
        try
        {
            var request = session.Protocol == 2 ? V2Policy.Request(session) : Json.Object()
                .Add("action", "ticket").Add("name", session.Name).Add("nonce", session.Nonce).Build();
            if (requestV3)
            {
                var value = JsonNode.Parse(request)!.AsObject();
                value["protocol"] = 3; value["capabilities"] = new JsonArray("gv3-aesgcm", "gv3-ack");
                request = value.ToJsonString();
            }
            using var content = new StringContent(request, System.Text.Encoding.UTF8, "application/json");
            using var response = await (session.Protocol == 2 || requestV3 ? HttpV2 : Http)
                .PostAsync(session.Api, content, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            // Bodies over 262144 characters are rejected before parsing.
            if (text.Length > 262144) throw new InvalidDataException("ticket response too large");
            body = JsonNode.Parse(text);
        }
        catch (Exception error)
        {
            if (!warm) SetState(LinkState.Failed, "servidor de voz inacessivel");
            Log.Warn($"ticket falhou: {error.Message}");
            return false;
        }

        if (body is null || body["ok"]?.GetValue<bool>() != true)
        {
            var reason = body?["error"]?.GetValue<string>() ?? "resposta invalida";
            if (!warm) SetState(LinkState.Failed, reason);
            Log.Warn($"ticket recusado: {reason}");
            // Any refusal reason containing the word session raises SessionExpired so the owner
            // can fetch a new game session.
            if (reason.Contains("session", StringComparison.OrdinalIgnoreCase)) SessionExpired?.Invoke();
            return false;
        }
        if (body["protocol"]?.GetValue<int>() == 3)
        {
            _v3Grant = V3Policy.Grant(body, session, Environment.TickCount64 - requestStarted);
            _v3Required = true;
            // On a renewal, aborting the relay socket ends the pump so RunAsync comes back round
            // and takes the V3 path.
            if (warm) _socket?.Abort();
            return true;
        }
        // Downgrade refusal: once protocol 3 was granted for this identity, a response without
        // protocol 3 fails the pass instead of falling back.
        if (_v3Required) throw new InvalidDataException("voice protocol downgrade refused");
        _v3Grant = null;
        var expectedPeer = session.Protocol == 2 ? V2Policy.ValidateResponse(body, session) : 0U;
        var nextTicket = body["ticket"]?.GetValue<string>() ?? "";
        var ttl = body["ttl"]?.GetValue<int>() ?? 900;
        // Example: ttl 900 gives an expiry 900 000 ms after now; for protocol 2 an expiresAt 600 s
        // ahead lowers it to 600 000 ms.
        var nextExpiry = Environment.TickCount64 + ttl * 1000L;
        if (session.Protocol == 2)
        {
            nextExpiry = Math.Min(nextExpiry, Environment.TickCount64 + (body["expiresAt"].GetValue<long>() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) * 1000L);
        }

        var nextRooms = new Dictionary<VoiceChannel, string>();
        var rooms = body["rooms"]?.AsObject();
        if (rooms is not null)
        {
            // Only these four room names are mapped; other names and empty hashes are ignored, so
            // a channel without a room gets neither sent nor received audio.
            foreach (var (name, channel) in new[] { ("world", VoiceChannel.World), ("party", VoiceChannel.Party), ("guild", VoiceChannel.Guild), ("private", VoiceChannel.Private) })
            {
                var hashed = rooms[name]?.GetValue<string>();
                if (!string.IsNullOrEmpty(hashed)) nextRooms[channel] = hashed;
            }
        }

        var nextCrypto = new Dictionary<string, RoomCrypto>();
        var keys = body["keys"]?.AsObject();
        if (keys is not null)
        {
            foreach (var pair in keys)
            {
                var generations = new List<byte[]>();
                // Each room may carry several base64 key generations; empty or malformed entries
                // are skipped, and a room left with none gets no RoomCrypto.
                foreach (var encoded in pair.Value?["k"]?.AsArray() ?? new JsonArray())
                {
                    var text = encoded?.GetValue<string>();
                    if (string.IsNullOrEmpty(text)) continue;
                    try { generations.Add(Convert.FromBase64String(text)); }
                    catch (FormatException) { }
                }
                if (generations.Count > 0) nextCrypto[pair.Key] = new RoomCrypto(generations);
            }
        }

        // On a protocol-2 renewal the new ticket must be acknowledged over the live socket before
        // the keys are swapped; the peer id must not change.
        if (warm && session.Protocol == 2)
        {
            try
            {
                if (expectedPeer != SelfId) throw new InvalidDataException("voice peer changed");
                var ackExpiry = await ReauthorizeAsync(nextTicket, expectedPeer,
                    body["membershipRevision"].GetValue<int>(), body["expiresAt"].GetValue<long>(), token)
                    .ConfigureAwait(false);
                // The acknowledged expiry can only shorten the deadline; an expiry already in the
                // past clamps to now.
                nextExpiry = Math.Min(nextExpiry, Environment.TickCount64 + Math.Max(0, ackExpiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) * 1000L);
            }
            catch
            {
                // On any failure the unused keys are disposed and the socket aborted, so the old
                // keys are never mixed with a half-applied renewal.
                foreach (var created in nextCrypto.Values) created.Dispose();
                _socket?.Abort();
                throw;
            }
        }
        List<RoomCrypto> previousCrypto;
        // Keys, rooms, ticket, deadlines and the generation change together under the crypto lock,
        // so senders and receivers see either the old set or the new one.
        lock (_cryptoGate)
        {
            previousCrypto = _crypto.Values.ToList(); _crypto.Clear();
            foreach (var pair in nextCrypto) _crypto[pair.Key] = pair.Value;
            _rooms = nextRooms;
            Interlocked.Increment(ref _generation);
            Ticket = nextTicket;
            _ticketExpiry = nextExpiry;
            // Lifetime is at least 1 s; MaintenanceAsync uses it to pick the renewal lead time.
            _ticketLifetimeMs = Math.Max(1, ttl) * 1000L;
            _expectedPeerId = expectedPeer;
            _reauthorizing = false;
        }
        foreach (var previous in previousCrypto) previous.Dispose();

        var relay = body["relay"];
        Relay = new RelayEndpoint(relay?["host"]?.GetValue<string>() ?? "", relay?["port"]?.GetValue<int>() ?? 47810,
                                  relay?["path"]?.GetValue<string>() ?? "/voice", relay?["tls"]?.GetValue<bool>() == true);
        Log.Info($"ticket ok: salas={string.Join(",", nextRooms.Values)} relay={Relay.Host}:{Relay.Port}");
        // Success needs both a ticket and a relay host; otherwise RunAsync backs off and
        // authorizes again.
        return Ticket.Length > 0 && Relay.Host.Length > 0;
    }

    private async Task OpenSocketAsync(CancellationToken token)
    {
        SetState(LinkState.Connecting, "");
        var scheme = Relay.Tls ? "wss" : "ws";
        var uri = new Uri($"{scheme}://{Relay.Host}:{Relay.Port}{Relay.Path}");
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            await socket.ConnectAsync(uri, token).ConfigureAwait(false);
        }
        catch
        {
            // A socket that failed to connect is disposed here, because it is never stored in
            // _socket.
            socket.Dispose();
            throw;
        }
        _socket = socket;

        // Hello is type 0 followed by UTF-8 JSON with the ticket and receive mask, plus protocol 2
        // for protocol-2 sessions, and it must be the first message sent.
        var hello = Json.Object().Add("ticket", Ticket).Add("rx", (int)_state.RxMask);
        if (_session?.Protocol == 2) hello.Add("protocol", 2);
        var body = System.Text.Encoding.UTF8.GetBytes(hello.Build());
        await SendRawAsync(Concat(0, body), token).ConfigureAwait(false);
        await SendStateAsync(token).ConfigureAwait(false);
        // Clearing the last hash makes the next SendPositionAsync send even an unchanged position
        // on the new connection.
        _lastPos = int.MinValue;
    }

    private async Task PumpAsync(CancellationToken token)
    {
        var socket = _socket ?? throw new InvalidOperationException("socket ausente");
        var buffer = new byte[8192];
        using var pumpLife = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Maintenance runs concurrently with the receive loop on a linked token, so it stops when
        // the pump ends for any reason.
        var maintenance = MaintenanceAsync(pumpLife.Token);
        try
        {
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new IOException("relay encerrou a conexao");
                var total = result.Count;
                while (!result.EndOfMessage)
                {
                    // The buffer doubles when a fragmented message fills it: 8192, 16384 and so on
                    // up to 262144 bytes; a larger message throws.
                    if (total == buffer.Length)
                    {
                        if (buffer.Length >= 262_144) throw new IOException("mensagem do relay grande demais");
                        Array.Resize(ref buffer, buffer.Length * 2);
                    }
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total), token).ConfigureAwait(false);
                    total += result.Count;
                }
                // Messages are handled on this loop one at a time, so the reauthorization ack
                // awaited by maintenance is completed from here.
                Handle(buffer.AsSpan(0, total));
            }
        }
        finally
        {
            pumpLife.Cancel();
            try { await maintenance.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private void Handle(ReadOnlySpan<byte> packet)
    {
        if (packet.Length == 0) return;
        switch (packet[0])
        {
            case 128: // welcome
                var welcome = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(packet[1..]));
                SelfId = welcome?["id"]?.GetValue<uint>() ?? 0;
                // For protocol 2 the relay must assign the exact peer id the ticket response
                // promised; a zero or different id ends the connection.
                if (_session?.Protocol == 2 && (SelfId == 0 || SelfId != _expectedPeerId))
                    throw new InvalidDataException("welcome peer mismatch");
                Prox = welcome?["prox"]?.GetValue<int>() ?? 8;
                SetState(LinkState.Online, "");
                Log.Info($"conectado ao relay como id={SelfId}");
                break;
            // Protocol-2 audio is dropped once the ticket deadline has passed; packets that match
            // no case fall through and are ignored.
            case 129 when _session?.Protocol != 2 || Environment.TickCount64 < _ticketExpiry:
                HandleAudio(packet);
                break;
            // An ack is accepted only while ReauthorizeAsync is waiting; its payload is parsed
            // JSON, checked later by V2Policy.ValidateAck.
            case 133 when _session?.Protocol == 2 && _reauthAck is not null:
                _reauthAck?.TrySetResult(JsonNode.Parse(System.Text.Encoding.UTF8.GetString(packet[1..])) ?? throw new InvalidDataException("empty reauth ack"));
                break;
            case 130: // roster
                RosterJson = System.Text.Encoding.UTF8.GetString(packet[1..]);
                Changed?.Invoke();
                break;
            case 131: // pong
                // Reply echoes the ping's tick count at bytes 1–8; the round trip is clamped to
                // 0–9999 ms.
                if (packet.Length >= 17)
                {
                    var sent = BitConverter.ToInt64(packet.Slice(1, 8));
                    PingMs = (int)Math.Clamp(Environment.TickCount64 - sent, 0, 9999);
                }
                break;
            case 132: // error
                var error = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(packet[1..]));
                var code = error?["code"]?.GetValue<string>() ?? "erro";
                var msg = error?["msg"]?.GetValue<string>() ?? "";
                Log.Warn($"relay recusou: {code} {msg}");
                SetState(LinkState.Failed, code);
                // These two codes mean the ticket or hello was not accepted, so the owner is told
                // the session expired.
                if (code == "bad_ticket" || code == "hello_expected")
                    SessionExpired?.Invoke();
                break;
        }
    }

    private void HandleAudio(ReadOnlySpan<byte> packet)
    {
        // Header: byte 1 channel, bytes 2–5 sender, bytes 8–9 and 10–11 the signed offsets dx and
        // dy, ciphertext from byte 13; anything shorter than 42 bytes is dropped.
        if (packet.Length < 42) return;
        var channel = (VoiceChannel)packet[1];
        // Both revisions are taken before the cipher runs, so a mute or output change during
        // decryption discards the packet.
        var revision = _state.ReceiveRevision;
        var speakerRevision = Interlocked.Read(ref _muteRevision);
        if (!Enum.IsDefined(channel) || !_state.Listening(channel)) return;
        var sender = BitConverter.ToUInt32(packet.Slice(2, 4));
        if (IsMuted(sender)) return;
        var dx = BitConverter.ToInt16(packet.Slice(8, 2));
        var dy = BitConverter.ToInt16(packet.Slice(10, 2));
        // Decrypted Opus is written into a 400-byte stack buffer and handed to the audio engine
        // while the lock is still held.
        Span<byte> opus = stackalloc byte[400];
        var length = 0;
        string? failure = null;
        lock (_cryptoGate)
        {
            if (!_rooms.TryGetValue(channel, out var room)) { failure = $"sem sala para canal {channel}"; }
            else if (!_crypto.TryGetValue(room, out var roomCrypto)) { failure = $"sem chave para sala {room}"; }
            else if (!roomCrypto.Open(packet[13..], opus, out length)) { failure = $"decrypt falhou sala={room} ch={channel}"; length = 0; }
            // Opening advanced the replay window, but the packet is discarded
            // if the tab was muted or output reopened while the cipher ran.
            else if (revision != _state.ReceiveRevision || speakerRevision != Interlocked.Read(ref _muteRevision)
                     || !_state.Listening(channel) || IsMuted(sender)) return;
            else _audio.Deliver(sender, channel, opus[..length], dx, dy, Prox);
        }
        if (failure is not null)
        {
            // Failures are counted every time but logged at most once per 5 s with the running
            // total.
            _decryptFails++;
            var now = Environment.TickCount64;
            if (now - _lastDecryptLog > 5000) { _lastDecryptLog = now; Log.Warn($"{failure} (total={_decryptFails})"); }
        }
    }

    private void OnFrameEncoded(byte[] opus, long permissionRevision, VoiceChannel channel)
    {
        // With a V3 link active, every frame goes to it and the relay path below is skipped.
        if (_v3 is { } v3)
        {
            v3.Enqueue(opus, permissionRevision, channel);
            return;
        }
        if (!Connected || _reauthorizing || (_session?.Protocol == 2 && Environment.TickCount64 >= _ticketExpiry)) return;
        // Re-check at packet construction: frames may already be queued when
        // the player disables speech, changes the key, or changes channel.
        if (!_state.Allows(permissionRevision, channel)) return;
        var sentAt = Environment.TickCount64;
        byte[]? encrypted;
        ClientWebSocket? socket;
        CancellationToken token;
        long generation;
        ushort sequence;
        lock (_cryptoGate)
        {
            socket = _socket;
            var life = _life;
            if (socket is not { State: WebSocketState.Open } || life is null || life.IsCancellationRequested ||
                _reauthorizing) return;
            token = life.Token;
            generation = Interlocked.Read(ref _generation);
            if (!_rooms.TryGetValue(channel, out var room) || !_crypto.TryGetValue(room, out var roomCrypto)) return;
            encrypted = roomCrypto.Seal(opus);
            // Sequence increases only for frames that were sealed.
            sequence = ++_sequence;
        }

        if (encrypted is null) return;
        // type, channel, sequence LE, sender byte, encrypted payload
        var packet = new byte[5 + encrypted.Length];
        packet[0] = 1;
        packet[1] = (byte)channel;
        // Sequence is little-endian: 0x1234 becomes bytes 0x34 then 0x12.
        packet[2] = (byte)(sequence & 0xff);
        packet[3] = (byte)(sequence >> 8);
        packet[4] = 0;
        encrypted.CopyTo(packet, 5);

        // Bound UDP-like queue growth. Do not await in the NAudio callback
        // thread; the send itself can wait behind WebSocket I/O.
        if (Interlocked.Increment(ref _pendingAudio) <= 4) _ = SendAudioAsync(packet, socket, generation, token, permissionRevision, channel, sentAt);
        else Interlocked.Decrement(ref _pendingAudio);
    }

    private async Task SendAudioAsync(byte[] packet, ClientWebSocket socket, long generation,
                                      CancellationToken token, long permissionRevision,
                                      VoiceChannel channel, long capturedAt)
    {
        // The permission and channel are checked again when the send actually runs, and a frame
        // captured more than 200 ms earlier is skipped.
        try { await SendRawAsync(packet, token, socket, generation,
            () => _state.Allows(permissionRevision, channel) && Environment.TickCount64 - capturedAt <= 200).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { Interlocked.Decrement(ref _pendingAudio); }
    }

    private async Task MaintenanceAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _socket is { State: WebSocketState.Open })
        {
            await Task.Delay(2000, token).ConfigureAwait(false);
            var now = Environment.TickCount64;
            // Ping type 4 carries the local tick count and is sent at most every 5 s, checked
            // every 2 s.
            if (now - _lastPingSent > 5000)
            {
                _lastPingSent = now;
                var ping = new byte[9];
                ping[0] = 4;
                BitConverter.TryWriteBytes(ping.AsSpan(1, 8), now);
                await SendRawAsync(ping, token).ConfigureAwait(false);
            }
            // Lead time: 10 s for protocol 2; otherwise half the lifetime, capped at 120 s, so a
            // 900 s ticket renews 120 s early and a 60 s ticket 30 s early.
            if (now > _ticketExpiry - (_session?.Protocol == 2 ? 10000 : Math.Min(120_000, _ticketLifetimeMs / 2)))
            {
                // Without protocol 2 there is no in-band renewal; the socket is aborted and
                // RunAsync authorizes again and reconnects.
                if (_session?.Protocol != 2) { _socket?.Abort(); return; }
                var before = RoomFingerprint();
                bool obtained;
                try { obtained = await AuthorizeAsync(token).ConfigureAwait(false); }
                catch { _socket?.Abort(); throw; }
                // If the renewed ticket maps channels to different rooms, the socket is aborted so
                // a fresh hello registers the new rooms.
                if (obtained && RoomFingerprint() != before)
                {
                    Log.Info("renovando autorizacao do relay: refazendo o hello");
                    _socket?.Abort();
                    return;
                }
            }
        }
    }

    private async Task<long> ReauthorizeAsync(string ticket, uint peer, int revision, long expiry, CancellationToken token)
    {
        _reauthorizing = true;
        var request = Guid.NewGuid().ToString("N"); _reauthRequest = request;
        // Continuations run asynchronously so that completing the ack from the receive loop does
        // not run this method inline on that loop.
        var ack = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously); _reauthAck = ack;
        try
        {
            var body = System.Text.Encoding.UTF8.GetBytes(Json.Object().Add("protocol", 2).Add("ticket", ticket).Add("requestId", request).Build());
            // The request is message type 5; the ack must arrive within 5 s through Handle's case
            // 133 or the wait throws.
            await SendRawAsync(Concat(5, body), token).ConfigureAwait(false);
            var response = await ack.Task.WaitAsync(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
            return V2Policy.ValidateAck(response, request, peer, revision, expiry);
        }
        finally { _reauthAck = null; _reauthRequest = ""; }
    }

    private string RoomFingerprint()
    {
        Dictionary<VoiceChannel, string> rooms;
        lock (_cryptoGate) rooms = _rooms;
        // Sorted by channel, giving a string such as channel number, colon, room hash, joined by
        // commas; equal strings mean an unchanged room map.
        return string.Join(",", rooms.OrderBy(pair => pair.Key).Select(pair => $"{(int)pair.Key}:{pair.Value}"));
    }

    private async Task SendRawAsync(byte[] payload, CancellationToken token,
                                    ClientWebSocket? capturedSocket = null, long? capturedGeneration = null,
                                    Func<bool>? allowed = null)
    {
        // Audio sends pass the socket and generation captured at sealing; other sends use the
        // current ones.
        var socket = capturedSocket ?? _socket;
        var generation = capturedGeneration ?? Interlocked.Read(ref _generation);
        if (socket is null || socket.State != WebSocketState.Open) return;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each send gets a 1 s deadline on top of the caller's token.
            deadline.CancelAfter(TimeSpan.FromSeconds(1));
            // The gate receives the captured socket and generation plus getters for the current
            // ones, and the send delegate becomes a completed no-op when the allowed check returns
            // false.
            await SendEpochGate.RunAsync(_sendGate, socket, generation, deadline.Token, () => _socket,
                () => Interlocked.Read(ref _generation),
                () => allowed?.Invoke() != false
                    ? socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, endOfMessage: true, deadline.Token)
                    : Task.CompletedTask).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A deadline hit, rather than a caller cancellation, aborts the socket, ending the
            // pump and leading to a reconnect.
            socket.Abort();
            Log.Debug("voice send deadline");
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            Log.Debug("send retired or socket closed");
        }
    }

    private static byte[] Concat(byte kind, byte[] body)
    {
        var result = new byte[body.Length + 1];
        result[0] = kind;
        body.CopyTo(result, 1);
        return result;
    }

    private void SetState(LinkState state, string message)
    {
        // Changed fires only when the state or message really changes.
        if (State == state && StatusMessage == message) return;
        State = state;
        StatusMessage = message;
        Changed?.Invoke();
    }

    /// <summary>
    /// Closes the link, waits for queued audio sends and releases the gates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new frames from starting sends while the link shuts down.
        _audio.FrameEncoded -= OnFrameEncoded;
        await DisconnectAsync().ConfigureAwait(false);
        // One audio callback can still be blocked before its packet lock.
        // Waiting outside audio/send locks prevents either object from being
        // disposed while capture callbacks or sends are using it.
        while (Volatile.Read(ref _pendingAudio) > 0) await Task.Delay(10).ConfigureAwait(false);
        _sendGate.Dispose();
        _lifecycleGate.Dispose();
    }

    private readonly record struct RelayEndpoint(string Host, int Port, string Path, bool Tls);
}
