/*
 * Runs a loopback WebSocket endpoint through which one local client authenticates with a token and
 * then drives voice settings, audio and the relay link. Start binds the first free port in the
 * range, writes bridge.json so clients can find that port, and launches the accept loop and a 200
 * ms status loop. Each connection does a hand-written HTTP upgrade in ServeAsync and atomically
 * claims the single _client slot. ReceiveLoopAsync then requires an "auth" message within 5
 * seconds before it dispatches commands to HandleAsync. Outgoing messages go through SendAsync,
 * serialized by _sendGate; when the owning connection ends, audio and the link are torn down and
 * the slot is freed.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DalveRel;

/// <summary>
/// Servidor WebSocket em 127.0.0.1. O handshake HTTP e feito a mao; o
/// enquadramento WebSocket fica com WebSocket.CreateFromStream.
///
/// Um unico client por bridge: uma segunda conexao e recusada com "busy".
/// </summary>
internal sealed class LocalControl : IAsyncDisposable
{
    // Faixa de portas: varia para varias instancias dos jogos nao brigarem.
    private readonly int FirstPort, LastPort;

    private readonly VoiceState _state;
    private readonly AudioEngine _audio;
    private readonly RelayLink _link;
    private readonly string _directory;
    /// <summary>
    /// Stays null until Start binds a port; AcceptLoopAsync assumes Start already set it.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Single connection slot. Only ServeAsync sets it, with CompareExchange, and only the owning
    /// connection clears it; a refused second socket never enters it.
    /// </summary>
    private WebSocket? _client;
    /// <summary>
    /// Volatile because the status loop and link events read it on other threads. It keeps
    /// PushStatusAsync silent until the current client has passed the token check.
    /// </summary>
    private volatile bool _clientAuthorized;
    /// <summary>
    /// Cancelled once, in DisposeAsync; it stops the accept loop, the status loop, pending
    /// handshakes, receives and sends.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// A WebSocket allows one send at a time, and the status loop, link events and command replies
    /// can all send concurrently.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <summary>
    /// Starts at construction time and is refreshed when a connection claims the slot and on every
    /// complete text message.
    /// </summary>
    public DateTime LastClientSeen { get; private set; } = DateTime.UtcNow;

    public LocalControl(string directory, VoiceState state, AudioEngine audio, RelayLink link,
        (int First, int Last) ports)
    {
        FirstPort = ports.First;
        LastPort = ports.Last;
        _directory = directory;
        _state = state;
        _audio = audio;
        _link = link;
        // Link events are fire-and-forget. The status push is dropped without an authorized
        // client, but need_session goes straight to SendAsync, so it only needs an open socket.
        _link.Changed += () => _ = PushStatusAsync();
        _link.SessionExpired += () =>
            _ = SendAsync(Json.Object().Add("t", "need_session").Build());
    }

    public int Port { get; private set; }
    /// <summary>
    /// Checks only that the slot holds an open socket, not whether that client has authenticated.
    /// </summary>
    public bool HasClient => _client is { State: WebSocketState.Open };

    /// <summary>
    /// Call once, before anything else uses Port; throws IOException when every port in the range
    /// is taken.
    /// </summary>
    public void Start()
    {
        // Example: with range 47811..47815 and 47811 and 47812 in use, the third attempt binds
        // 47813.
        for (int p = FirstPort; p <= LastPort; p++)
        {
            try
            {
                // Binding to IPAddress.Loopback accepts connections from this machine only.
                var l = new TcpListener(System.Net.IPAddress.Loopback, p);
                l.Start();
                _listener = l;
                Port = p;
                break;
            }
            catch (SocketException) { /* ocupada, tenta a proxima */ }
        }
        if (_listener == null)
            throw new System.IO.IOException($"nenhuma porta livre entre {FirstPort} e {LastPort}");

        // Written only after binding, because the file carries the chosen Port.
        WriteDiscoveryFile();
        Log.Info($"controle local em 127.0.0.1:{Port}");
        // Both loops run on the thread pool and end once _life is cancelled.
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(StatusLoopAsync);
    }

    /// <summary>
    /// The file is written under a name containing the process id and then moved over bridge.json.
    /// A reader therefore sees a whole file, and two processes never share a temp file.
    /// </summary>
    private void WriteDiscoveryFile()
    {
        try
        {
            string json = Json.Object()
                .Add("port", Port)
                .Add("pid", Environment.ProcessId)
                .Add("version", "1.3.0")
                .Add("started", (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                .Build();
            string path = System.IO.Path.Combine(_directory, "bridge.json");
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // JSON.
            System.IO.File.WriteAllText(tmp, json, new UTF8Encoding(false));
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (System.IO.IOException ex)
        {
            Log.Warn("nao gravou bridge.json: " + ex.Message);
        }
    }

    private async Task AcceptLoopAsync()
    {
        var listener = _listener!;
        while (!_life.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation ends the loop. Any other accept failure is logged and the loop keeps
            // accepting.
            try { tcp = await listener.AcceptTcpClientAsync(_life.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Warn("accept falhou: " + ex.Message); continue; }
            // Each connection gets its own task, so a slow handshake cannot hold up later accepts.
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        // Disposing the TcpClient on exit also closes the stream that the WebSocket wraps.
        using var _ = tcp;
        tcp.NoDelay = true;
        WebSocket? socket = null;
        // Becomes true only after this connection wins the slot. The finally block relies on it,
        // so a refused second connection never stops the first client's audio or link.
        bool ownsControl = false;
        try
        {
            var stream = tcp.GetStream();
            var key = await ReadHandshakeAsync(stream).ConfigureAwait(false);
            // A closed stream, oversized headers or a missing key yields null, and the connection
            // is dropped without any HTTP reply.
            if (key == null) return;

            // WebSocket-Accept = base64(SHA1(key + guid)) - RFC 6455 sec 4.2.2
            byte[] accept;
            // The 20-byte SHA-1 digest becomes a 28-character base64 string in the 101 response.
            using (var sha = SHA1.Create())
                accept = sha.ComputeHash(Encoding.ASCII.GetBytes(key).Concat(WsGuid).ToArray());
            string response = "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Accept: {Convert.ToBase64String(accept)}\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), _life.Token).ConfigureAwait(false);

            // The WebSocket wraps the same stream that carried the handshake. IsServer makes it
            // expect masked client frames, and the 20 s keep-alive sends pings on an idle
            // connection.
            socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
            {
                IsServer = true,
                KeepAliveInterval = TimeSpan.FromSeconds(20)
            });
            // CompareExchange stores socket only when the slot is null and returns the previous
            // value; a non-null result means another client already holds control.
            if (Interlocked.CompareExchange(ref _client, socket, null) != null)
            {
                Log.Warn("recusando segundo client local: bridge ja em uso");
                try
                {
                    // A one-second limit keeps a peer that never answers the close from holding
                    // this task.
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "busy",
                        deadline.Token).ConfigureAwait(false);
                }
                catch { /* cliente paralelo pode já ter saído */ }
                return;
            }
            ownsControl = true;
            LastClientSeen = DateTime.UtcNow;
            // The hello goes out before authentication, through the socket just placed in _client.
            await SendAsync(Json.Object().Add("t", "hello").Add("version", "1.3.0")
                .Add("protocol", 1)
                .Build()).ConfigureAwait(false);
            // Returns on a close frame, a denial, an oversized or binary message, or the end of
            // the service; exceptions fall to the catch.
            await ReceiveLoopAsync(socket).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Debug($"conexao local encerrada: {ex}"); }
        finally
        {
            // Authorization is cleared first so status pushes stop, then transmit state, audio and
            // link are shut down. The slot is released last, in the inner finally, so no new
            // client can claim it mid-teardown. The compare with socket clears only this
            // connection's own entry.
            if (ownsControl)
            {
                _clientAuthorized = false;
                _state.InvalidateTransmit();
                try
                {
                    _audio.Stop();
                    await _link.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { Log.Warn("limpeza do controle local falhou: " + ex.Message); }
                finally
                {
                    Interlocked.CompareExchange(ref _client, null, socket!);
                }
            }
            // Runs for refused sockets too, so every created WebSocket is aborted and disposed.
            socket?.Abort();
            socket?.Dispose();
        }
    }

    /// <summary>Le os cabecalhos HTTP e devolve o Sec-WebSocket-Key.</summary>
    private async Task<string?> ReadHandshakeAsync(NetworkStream stream)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        var buffer = new byte[2048];
        int total = 0;
        // The whole buffer is decoded again after each read, so a request split across several
        // reads is found once the blank line arrives.
        while (total < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(total), deadline.Token).ConfigureAwait(false);
            if (n <= 0) return null;
            total += n;
            string text = Encoding.ASCII.GetString(buffer, 0, total);
            if (text.Contains("\r\n\r\n"))
            {
                foreach (var line in text.Split("\r\n"))
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        return line.Split(':', 2)[1].Trim();
                return null;
            }
        }
        // Reached when 2048 bytes arrive without the blank line that ends the headers.
        return null;
    }

    private async Task ReceiveLoopAsync(WebSocket socket)
    {
        // At 16 KB, a longer message leaves EndOfMessage false and the connection ends; binary
        // messages end it too.
        var buffer = new byte[16384];
        bool authorized = false;
        // Covers only the unauthenticated phase. Once authorized is true, receives use _life.Token
        // and have no time limit.
        using var authorizationDeadline = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        authorizationDeadline.CancelAfter(TimeSpan.FromSeconds(5));
        while (socket.State == WebSocketState.Open && !_life.IsCancellationRequested)
        {
            var receiveToken = authorized ? _life.Token : authorizationDeadline.Token;
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), receiveToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return;

            int total = result.Count;
            // Fragments are appended after the bytes already received until the message ends or
            // the buffer fills.
            while (!result.EndOfMessage && total < buffer.Length)
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total),
                    receiveToken).ConfigureAwait(false);
                total += result.Count;
            }
            if (!result.EndOfMessage || result.MessageType != WebSocketMessageType.Text) return;

            // Only complete text messages count as client activity, even when the JSON turns out
            // invalid.
            LastClientSeen = DateTime.UtcNow;
            JsonNode? message;
            try { message = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, total)); }
            catch (System.Text.Json.JsonException) { continue; }   // JSON invalido: ignora a msg

            // Text never returns null, so a missing "t" gives kind "". Before authentication that
            // is denied; afterwards it matches no command.
            if (message == null || Text(message["t"], "") is not string kind) continue;
            if (!authorized)
            {
                // The first parsed message must be "auth" with a matching token; anything else
                // gets "denied" and the connection closes.
                if (kind != "auth" || !TokenMatches(TextOrNull(message["token"])))
                {
                    await SendAsync(Json.Object().Add("t", "denied").Build()).ConfigureAwait(false);
                    Log.Warn("conexao local sem token valido");
                    return;
                }
                authorized = true;
                // Setting the shared flag lets status pushes reach this client.
                _clientAuthorized = true;
                Log.Info("client do jogo autenticado no bridge");
                // The auth message can carry a session, so connecting starts in the same step.
                await HandleSessionAsync(message["session"]).ConfigureAwait(false);
                await PushStatusAsync().ConfigureAwait(false);
                continue;
            }
            // A failing command is logged and the loop keeps serving.
            try { await HandleAsync(kind, message).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn($"comando '{kind}' falhou: {ex.Message}"); }
        }
    }

    // JSON tolerante: numeros e booleanos tambem podem vir como string.
    private static double? Number(JsonNode? node)
    {
        if (node == null) return null;
        // A string node throws here, and falls through to parsing its text with the invariant
        // culture. Examples: 3.5 gives 3.5, "3.5" gives 3.5, and "abc" gives null.
        try { return node.GetValue<double>(); } catch { /* nao era numero */ }
        try
        {
            string t = node.GetValue<string>();
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int Int(JsonNode? node, int fallback) => Number(node) is double d ? (int)Math.Round(d) : fallback;
    private static float Float(JsonNode? node, float fallback) => Number(node) is double d ? (float)d : fallback;

    /// <summary>
    /// Real booleans are taken as they are; otherwise any number, including numeric strings, maps
    /// nonzero to true, so "0" gives false.
    /// </summary>
    private static bool? Flag(JsonNode? node)
    {
        if (node == null) return null;
        try { return node.GetValue<bool>(); } catch { /* nao era booleano */ }
        return Number(node) is double d ? d != 0 : null;
    }

    /// <summary>
    /// A non-string node returns its JSON text, so 42 gives "42"; the result is never null.
    /// </summary>
    private static string Text(JsonNode? node, string fallback = "")
    {
        if (node == null) return fallback;
        try { return node.GetValue<string>(); }
        catch { return node.ToString(); }
    }

    /// <summary>
    /// Keeps "absent" (null) apart from "present", which ApplyConfig needs for device names.
    /// </summary>
    private static string? TextOrNull(JsonNode? node) => node == null ? null : Text(node);

    /// <summary>
    /// handshake.json is read on every check, so a replaced token takes effect without a restart.
    /// Both tokens must be at least 16 characters. Any read or parse failure returns false.
    /// FixedTimeEquals takes no shortcut at the first differing byte.
    /// </summary>
    private bool TokenMatches(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 16) return false;
        try
        {
            string expected = JsonNode.Parse(System.IO.File.ReadAllText(
                                  System.IO.Path.Combine(_directory, "handshake.json")))?["token"]
                                  ?.GetValue<string>() ?? "";
            return expected.Length >= 16 &&
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(token));
        }
        catch (Exception ex)
        {
            Log.Warn("handshake.json ilegivel: " + ex.Message);
            return false;
        }
    }

    private async Task HandleAsync(string kind, JsonNode message)
    {
        // Unknown kinds are ignored without a reply.
        switch (kind)
        {
            case "session":
                // Accepts the session either nested under "session" or as fields of the message
                // itself.
                await HandleSessionAsync(message["session"] ?? message).ConfigureAwait(false);
                break;

            case "config":
                // Local state changes first, then the new state goes to the relay, then the client
                // gets a fresh status.
                ApplyConfig(message);
                await _link.SendStateAsync(_life.Token).ConfigureAwait(false);
                await PushStatusAsync().ConfigureAwait(false);
                break;

            case "ptt":
                // A missing or unreadable "down" counts as released.
                _state.PttDown = Flag(message["down"]) ?? false;
                break;

            case "pos":
                // Missing coordinates default to 0, and z to 7.
                await _link.SendPositionAsync(Int(message["x"], 0), Int(message["y"], 0),
                    Int(message["z"], 7)).ConfigureAwait(false);
                break;

            case "mute_peers":
                // Non-numeric or non-positive entries are dropped, so ids [3, "5", -1, "x"] mute 3
                // and 5. A missing array passes an empty list.
                var muted = new List<uint>();
                if (message["ids"] is JsonArray ids)
                    foreach (var item in ids)
                        if (Int(item, 0) is var v && v > 0) muted.Add((uint)v);
                _link.SetMutedSpeakers(muted);
                await PushStatusAsync().ConfigureAwait(false);
                break;

            case "devices":
                await SendAsync(Json.Object().Add("t", "devices")
                    .AddArray("mics", AudioEngine.InputDevices())
                    .AddArray("speakers", AudioEngine.OutputDevices())
                    .Add("mic", _state.MicDevice).Add("speaker", _state.SpeakerDevice)
                    .Build()).ConfigureAwait(false);
                break;

            case "restart_audio":
                _audio.Restart();
                await PushStatusAsync().ConfigureAwait(false);
                break;

            case "disconnect":
                // The link is disconnected before audio stops here.
                await _link.DisconnectAsync().ConfigureAwait(false);
                _audio.Stop();
                await PushStatusAsync().ConfigureAwait(false);
                break;

            case "quit":
                Log.Info("client pediu encerramento");
                Program.RequestShutdown();
                break;
        }
    }

    /// <summary>
    /// Missing fields get defaults, with protocol 1 and prox 8. An invalid session connects
    /// nothing.
    /// </summary>
    private async Task HandleSessionAsync(JsonNode? node)
    {
        if (node == null) return;
        var session = new SessionInfo
        {
            Protocol = Int(node["protocol"], 1),
            IdentityNamespace = Text(node["identityNamespace"], ""),
            WorldId = Text(node["worldId"], ""),
            CharacterId = Int(node["characterId"], 0),
            EngineSessionId = Text(node["engineSessionId"], ""),
            CallId = Text(node["callId"], ""),
            Api = Text(node["api"], ""),
            Name = Text(node["name"], ""),
            Nonce = Text(node["nonce"], ""),
            Prox = Int(node["prox"], 8)
        };
        if (!V2Policy.ValidSession(session))
        {
            // Sessao invalida de outro protocolo derruba o enlace atual.
            if (session.Protocol != 1) await _link.DisconnectAsync().ConfigureAwait(false);
            return;
        }
        // rebind=false: tenta so renovar a sessao, sem reconectar o enlace.
        bool rebind = Flag(node["rebind"]) ?? true;
        if (!rebind && _link.TryRefreshSession(session))
        {
            Log.Debug($"sessao renovada para {session.Name}");
            return;
        }
        Log.Info($"sessao recebida para {session.Name}");
        // Audio is started before the link connects, and only if it is not already running.
        if (!_audio.Running) _audio.Start();
        await _link.ConnectAsync(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Only fields present in the message change state; absent or unreadable ones keep their
    /// current values.
    /// </summary>
    private void ApplyConfig(JsonNode message)
    {
        if (message["listen"] is { } listen)
        {
            foreach (var (key, channel) in new[] {
                ("world", VoiceChannel.World), ("party", VoiceChannel.Party),
                ("guild", VoiceChannel.Guild), ("private", VoiceChannel.Private) })
            {
                if (Flag(listen[key]) is bool on) _state.SetListening(channel, on);
            }
        }

        // A missing or unknown "speak" value keeps the current channel.
        _state.SpeakChannel = Text(message["speak"]) switch
        {
            "party" => VoiceChannel.Party,
            "guild" => VoiceChannel.Guild,
            "private" => VoiceChannel.Private,
            "world" => VoiceChannel.World,
            _ => _state.SpeakChannel
        };
        _state.MicEnabled = Flag(message["mic"]) ?? _state.MicEnabled;
        _state.PushToTalk = Flag(message["ptt"]) ?? _state.PushToTalk;
        _state.Spatial = Flag(message["spatial"]) ?? _state.Spatial;
        // Out-of-range values are clamped, not rejected: micGain 10 becomes 6, outGain -1 becomes
        // 0, and vad 0.5 becomes 0.2.
        _state.MicGain = Math.Clamp(Float(message["micGain"], _state.MicGain), 0.1f, 6f);
        _state.OutputGain = Math.Clamp(Float(message["outGain"], _state.OutputGain), 0, 4);
        _state.VadThreshold = Math.Clamp(Float(message["vad"], _state.VadThreshold), 0.002f, 0.2f);

        string? mic = TextOrNull(message["micDevice"]);
        string? speaker = TextOrNull(message["speakerDevice"]);
        // Computed before the assignments, so audio restarts only when a device really differs and
        // audio is running.
        bool changed = (mic != null && mic != _state.MicDevice)
                    || (speaker != null && speaker != _state.SpeakerDevice);
        if (mic != null) _state.MicDevice = mic;
        if (speaker != null) _state.SpeakerDevice = speaker;
        if (changed && _audio.Running) _audio.Restart();
    }

    /// <summary>Empurra o status a cada 200 ms (medidor de microfone + falantes).</summary>
    private async Task StatusLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            // The delay takes no token, so after shutdown the loop exits after at most one more
            // 200 ms wait.
            await Task.Delay(200).ConfigureAwait(false);
            if (HasClient) await PushStatusAsync().ConfigureAwait(false);
        }
    }

    private async Task PushStatusAsync()
    {
        if (!HasClient || !_clientAuthorized) return;
        // Any state without its own entry reports "idle".
        var state = _link.State switch
        {
            LinkState.Online => "online",
            LinkState.Connecting => "connecting",
            LinkState.Authorizing => "authorizing",
            LinkState.Failed => "error",
            _ => "idle"
        };
        // The mic level is rounded to three decimals, and the roster is inserted as raw JSON from
        // the link.
        string payload = Json.Object().Add("t", "status")
            .Add("state", state).Add("message", _link.StatusMessage)
            .Add("ping", _link.PingMs).Add("id", _link.SelfId)
            .Add("mic", Math.Round(_audio.MicLevel, 3))
            .Add("speaking", _audio.Speaking)
            .Add("audio", _audio.Running)
            .Add("capture", _audio.CaptureReady)
            .Add("playback", _audio.PlaybackReady)
            .Add("audioError", _audio.LastError ?? "")
            .AddArray("speakers", _audio.ActiveSpeakers)
            .AddRaw("roster", _link.RosterJson)
            .Build();
        await SendAsync(payload).ConfigureAwait(false);
    }

    private async Task SendAsync(string payload)
    {
        // The slot is read once, so a concurrent clear cannot change the socket mid-send. Without
        // an open client, the message is dropped.
        var socket = _client;
        if (socket == null || socket.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(payload);
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _life.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            // cliente caiu no meio do envio; o ReceiveLoop vai detectar
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Appended to the client's key in the handshake hash.
    /// </summary>
    private static readonly byte[] WsGuid =
        Encoding.ASCII.GetBytes("258EAFA5-E914-47DA-95CA-C5AB0DC85B11");

    /// <summary>
    /// Cancelling first stops the loops and aborts pending receives and sends. The close uses no
    /// token, and deleting bridge.json keeps clients from finding a port that is no longer served.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _life.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        if (_client is { State: WebSocketState.Open } ws)
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "fim",
                CancellationToken.None).ConfigureAwait(false); } catch { }
        try { System.IO.File.Delete(System.IO.Path.Combine(_directory, "bridge.json")); }
        catch (System.IO.IOException) { }
        _life.Dispose();
        _sendGate.Dispose();
    }
}
