/*
 * Test harness that runs the DalveRel helper and the VoiceServer as child processes and drives the
 * helper through a local WebSocket. Game.StartAsync writes handshake.json into a fresh instance
 * directory, starts the helper, and waits for bridge.json to report a port. ConnectAsync then
 * opens the socket, starts a background loop that appends every parsed JSON message to a shared
 * list, and optionally authenticates. WaitAsync consumes that list through a cursor, so each
 * message can be matched at most once and in arrival order. Wav writes the microphone tone and
 * measures the stereo file the helper records as its speaker.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveRel.Tests;

/// <summary>O jogo: um DalveRel iniciado como o README manda e um client WebSocket em 127.0.0.1.</summary>
sealed class Game : IAsyncDisposable
{
    /// <summary>
    /// The same value is written to handshake.json and later sent in the auth message, which lets
    /// the helper accept this client.
    /// </summary>
    public const string Token = "token-do-jogo-0123456789";
    /// <summary>
    /// The receive loop appends to _messages and WaitAsync reads it, both under a lock on the list.
    /// _cursor is the index of the next message WaitAsync will inspect.
    /// </summary>
    private readonly List<JsonNode> _messages = new();
    private int _cursor;
    private ClientWebSocket? _socket;

    public string Dir { get; }
    public Process Process { get; }
    public string Speaker => Path.Combine(Dir, "speaker.wav");
    public string? CloseReason { get; private set; }

    /// <summary>
    /// Only the Game that started the process sends quit and waits for or kills the process.
    /// Clients made by Another share the process without owning it.
    /// </summary>
    private readonly bool _owner;

    private Game(string dir, Process process, bool owner = true) { Dir = dir; Process = process; _owner = owner; }

    /// <summary>Outro client para o mesmo helper.</summary>
    public Game Another() => new(Dir, Process, owner: false);

    /// <summary>Uma instancia de teste (instances/&lt;n&gt;VoiceInstSharedKey12), com microfone e alto-falante proprios.</summary>
    public static async Task<Game> StartAsync(string? mic = null, string? dir = null, bool testInstance = true)
    {
        // The key has the form <n>VoiceInstSharedKey12 with n from 1 to 999999, which is the form
        // the port-policy tests accept under "instances" with a matching argument.
        string key = $"{Random.Shared.Next(1, 1_000_000)}VoiceInstSharedKey12";
        dir ??= Path.Combine(Path.GetTempPath(), "dalverel-tests", Guid.NewGuid().ToString("N"), "instances", key);
        Directory.CreateDirectory(dir);
        // The doubled braces in the interpolated string produce a literal JSON object of the form
        // {"token":"..."}.
        File.WriteAllText(Path.Combine(dir, "handshake.json"), $"{{\"token\":\"{Token}\"}}");
        var game = new Game(dir, Run(dir, mic, testInstance ? $"--test-instance={key}" : null));
        await game.PortAsync();
        return game;
    }

    public static Process Run(string dir, string? mic = null, string? extra = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DalveRel.dll"));
        info.ArgumentList.Add("--dir=" + dir);
        if (extra != null) info.ArgumentList.Add(extra);
        // With no microphone file the variable is set to an empty string. The speaker is always
        // recorded to speaker.wav in the instance directory, which is where Speaker points.
        info.Environment["DALVEREL_MIC_WAV"] = mic ?? "";
        info.Environment["DALVEREL_SPEAKER_WAV"] = Path.Combine(dir, "speaker.wav");
        // The helper gets the same PEM path that StandIn passes to VoiceServer with --CertPem.
        info.Environment["SSL_CERT_FILE"] = StandIn.CertPem;
        var process = Process.Start(info)!;
        // Redirected stdout is drained asynchronously so the child's output is read as it is
        // produced rather than left in the pipe.
        process.BeginOutputReadLine();
        return process;
    }

    public async Task<int> PortAsync()
    {
        string path = Path.Combine(Dir, "bridge.json");
        // The loop polls up to 200 times at 100 ms, about 20 s in total. A missing or half-written
        // file raises IOException or JsonException and is retried, while any other exception
        // propagates.
        for (int i = 0; i < 200; i++)
        {
            try { return JsonNode.Parse(File.ReadAllText(path))!["port"]!.GetValue<int>(); }
            catch (Exception e) when (e is IOException or JsonException) { await Task.Delay(100); }
        }
        throw new TimeoutException("bridge.json nao apareceu");
    }

    public async Task ConnectAsync(string? token = Token, object? session = null)
    {
        _socket = new ClientWebSocket();
        // The port is read from bridge.json again on every connect, not cached.
        await _socket.ConnectAsync(new Uri($"ws://127.0.0.1:{await PortAsync()}"), CancellationToken.None);
        // The receive loop starts before the hello wait so that hello is captured; the task is
        // deliberately not awaited.
        _ = Task.Run(ReceiveLoopAsync);
        // A null token leaves the socket connected but unauthenticated.
        if (token == null) return;
        await WaitAsync("hello");
        await SendAsync(new { t = "auth", token, session });
    }

    private async Task ReceiveLoopAsync()
    {
        // Fragments of one message are written into the 1 MiB buffer at offset count until
        // EndOfMessage arrives.
        var buffer = new byte[1 << 20];
        try
        {
            while (true)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket!.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) { CloseReason = result.CloseStatusDescription; return; }
                lock (_messages) _messages.Add(JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count))!);
            }
        }
        catch (Exception) { CloseReason ??= "abortado"; }
    }

    public Task SendAsync(object message)
        => _socket!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Espera uma mensagem do tipo dado, depois da ultima que ja foi esperada.</summary>
    public async Task<JsonNode> WaitAsync(string type, Func<JsonNode, bool>? match = null, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (_messages)
                for (; _cursor < _messages.Count; _cursor++)
                    if (_messages[_cursor]["t"]?.GetValue<string>() == type && (match?.Invoke(_messages[_cursor]) ?? true))
                        return _messages[_cursor++];
            await Task.Delay(50);
        }
        // On timeout the error text includes the last three messages received, to help diagnose
        // the failure.
        lock (_messages)
            throw new TimeoutException($"sem '{type}' esperado; ultimas: {string.Join("\n", _messages.TakeLast(3).Select(m => m.ToJsonString()))}");
    }

    public Task<JsonNode> StatusAsync(Func<JsonNode, bool> match, int seconds = 20) => WaitAsync("status", match, seconds);

    public async ValueTask DisposeAsync()
    {
        // quit is sent only by the owner and only on an open socket, and a WebSocketException
        // during the send is ignored. The owner then waits up to 10 s before killing the whole
        // process tree.
        try { if (_owner && _socket?.State == WebSocketState.Open) await SendAsync(new { t = "quit" }); } catch (WebSocketException) { }
        if (_owner && !Process.WaitForExit(10_000)) Process.Kill(true);
        _socket?.Dispose();
    }
}

/// <summary>O stand-in do servidor de voz (stubs/VoiceServer), iniciado uma vez para os testes que o usam.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// This fixed temp path is shared by StandIn, which passes it to VoiceServer, and by Game.Run,
    /// which sets it as SSL_CERT_FILE.
    /// </summary>
    public static readonly string CertPem = Path.Combine(Path.GetTempPath(), "dalverel-tests-voice.pem");
    private readonly Process _process;

    public StandIn()
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VoiceServer.dll"));
        info.ArgumentList.Add("--CertPem=" + CertPem);
        _process = Process.Start(info)!;
        _process.BeginOutputReadLine();
        // The loop probes every 100 ms. Once i reaches 150 the filter turns false and the
        // SocketException escapes, so startup fails after about 15 s.
        for (int i = 0; ; i++)
        {
            // Both port 47810 and port 443 must accept a connection; each probe client is closed
            // right away.
            try { using var probe = new TcpClient("127.0.0.1", 47810); using var tls = new TcpClient("127.0.0.1", 443); return; }
            catch (SocketException) when (i < 150) { Thread.Sleep(100); }
        }
    }

    public void Dispose() => _process.Kill(true);
}

static class Wav
{
    /// <summary>Um tom alto de 48 kHz, 16 bits, mono, para o microfone.</summary>
    public static string Tone()
    {
        // The method writes one second of audio: 48000 samples of a 440 Hz sine at amplitude 0.5.
        // It overwrites the same temp file on every call.
        string path = Path.Combine(Path.GetTempPath(), "dalverel-tone.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(48000, 16, 1));
        for (int i = 0; i < 48000; i++)
            writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 48000)));
        return path;
    }

    /// <summary>Segundos gravados no WAV estereo do alto-falante, lido enquanto o helper roda.</summary>
    public static double Seconds(string path) => Samples(path).Length / 2 / 48000.0;

    /// <summary>RMS (esquerdo, direito) do alto-falante a partir de um instante.</summary>
    public static (double Left, double Right) Rms(string path, double fromSeconds)
    {
        var samples = Samples(path);
        double left = 0, right = 0;
        // Samples are interleaved left and right, so a frame index becomes a short index by
        // multiplying by 2. For example, 1.5 s gives frame 72000 and start 144000. frames is never
        // below 1, so the division below has a nonzero divisor even when nothing follows start.
        int start = (int)(fromSeconds * 48000) * 2, frames = Math.Max(1, (samples.Length - start) / 2);
        // The i + 1 bound ignores a trailing half frame.
        for (int i = start; i + 1 < samples.Length; i += 2)
        {
            left += (double)samples[i] * samples[i];
            right += (double)samples[i + 1] * samples[i + 1];
        }
        // Dividing by 32768 scales 16-bit full scale to 1.0.
        return (Math.Sqrt(left / frames) / 32768, Math.Sqrt(right / frames) / 32768);
    }

    private static short[] Samples(string path)
    {
        byte[] bytes;
        // FileShare.ReadWrite lets the file be read while the helper still has it open for
        // writing.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            bytes = new byte[file.Length];
            file.ReadExactly(bytes);
        }
        // The offset skips the 4-byte "data" id and its 4-byte size field. Samples are then taken
        // to the end of the file, whatever that size field says.
        int data = bytes.AsSpan().IndexOf("data"u8) + 8;
        // Integer division drops an odd trailing byte.
        var samples = new short[(bytes.Length - data) / 2];
        Buffer.BlockCopy(bytes, data, samples, 0, samples.Length * 2);
        return samples;
    }
}
