/*
 * End-to-end tests in which two helpers talk through the VoiceServer started by the StandIn
 * fixture. Alice's microphone plays a tone and Bob has no microphone file, and the checks measure
 * what Bob's speaker records. TwoPlayersAsync waits until each side is online and lists the other.
 * Each test then toggles push-to-talk, position, config or sessions and asserts that the RMS is
 * loud (above 0.05) or near silent (below 0.001). Nonces include a per-test run id, so a nonce is
 * reused only when a test means to.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace DalveRel.Tests;

/// <summary>Dois jogadores, cada um com seu helper, pelo stand-in do servidor de voz.</summary>
public class VoiceTests : IClassFixture<StandIn>
{
    /// <summary>
    /// Port 47810 is the one StandIn probes before the tests run.
    /// </summary>
    private const string Api = "http://127.0.0.1:47810/api/voice.php";
    private readonly string _run = Guid.NewGuid().ToString("N");   // nonces novos a cada teste

    private static object Session(string name, string nonce, string api = Api) => new { protocol = 1, api, name, nonce };

    private static uint Id(JsonNode status) => status["id"]!.GetValue<uint>();

    /// <summary>
    /// The check is true only when roster.peers exists and contains the id; a missing roster counts
    /// as false.
    /// </summary>
    private static bool Lists(JsonNode status, uint id)
        => status["roster"]?["peers"]?.AsArray().Any(p => p!["id"]!.GetValue<uint>() == id) == true;

    /// <summary>Espera o alto-falante gravar mais um pouco e mede o que veio depois de agora.</summary>
    private static async Task<(double Left, double Right)> HearAsync(Game listener)
    {
        // Measurement starts 0.5 s past what is recorded now, then the method waits 1.5 s. For
        // example, with 10.0 s recorded it measures from 10.5 s to roughly 11.5 s.
        double from = Wav.Seconds(listener.Speaker) + 0.5;
        await Task.Delay(1500);
        return Wav.Rms(listener.Speaker, from);
    }

    private static async Task<(Game Alice, Game Bob, uint AliceId)> TwoPlayersAsync(Func<string, object> session)
    {
        var alice = await Game.StartAsync(Wav.Tone());
        var bob = await Game.StartAsync();
        await alice.ConnectAsync(session: session("Alice"));
        await bob.ConnectAsync(session: session("Bob"));
        // Alice must be online with a nonzero id, then Bob must list her, then she must list Bob,
        // so both rosters are complete before any audio check.
        var aliceId = Id(await alice.StatusAsync(s => s["state"]!.GetValue<string>() == "online" && Id(s) != 0));
        var bobId = Id(await bob.StatusAsync(s => Lists(s, aliceId) && Id(s) != 0));
        await alice.StatusAsync(s => Lists(s, bobId));
        return (alice, bob, aliceId);
    }

    [Fact]
    public async Task Protocol1AliceIsHeardByBobUntilHeIsMutedOrStopsListening()
    {
        var (alice, bob, aliceId) = await TwoPlayersAsync(name => Session(name, name + _run + "-1"));
        await using var _a = alice;
        await using var _b = bob;

        Assert.True((await HearAsync(bob)).Left < 0.001);
        await alice.SendAsync(new { t = "ptt", down = true });
        await bob.StatusAsync(s => s["speakers"]!.AsArray().Any(id => id!.GetValue<uint>() == aliceId));
        var near = await HearAsync(bob);
        // At the same position the tone is loud, and the left and right channels stay within 0.01
        // of each other.
        Assert.True(near.Left > 0.05 && Math.Abs(near.Left - near.Right) < 0.01);

        // Moving Alice to x = 5 must make the right channel at least 1.5 times the left, with the
        // left quieter than before. Turning spatial off then balances the channels and makes the
        // left more than twice the panned left.
        await alice.SendAsync(new { t = "pos", x = 5, y = 0, z = 7 });
        var right = await HearAsync(bob);
        Assert.True(right.Right > 1.5 * right.Left && right.Left < near.Left);
        await bob.SendAsync(new { t = "config", spatial = false });
        var flat = await HearAsync(bob);
        Assert.True(Math.Abs(flat.Left - flat.Right) < 0.01 && flat.Left > 2 * right.Left);

        // Muting by id silences Alice, and an empty id list unmutes her.
        await bob.SendAsync(new { t = "mute_peers", ids = new[] { aliceId } });
        Assert.True((await HearAsync(bob)).Left < 0.001);
        await bob.SendAsync(new { t = "mute_peers", ids = Array.Empty<uint>() });
        Assert.True((await HearAsync(bob)).Left > 0.05);
        await bob.SendAsync(new { t = "config", listen = new { world = false } });
        Assert.True((await HearAsync(bob)).Left < 0.001);
        await bob.SendAsync(new { t = "config", listen = new { world = true } });
        Assert.True((await HearAsync(bob)).Left > 0.05);
        await alice.SendAsync(new { t = "ptt", down = false });
        Assert.True((await HearAsync(bob)).Left < 0.001);
    }

    [Fact]
    public async Task RefreshKeepsTheLinkDisconnectLeavesAndAReplacedNonceAsksForASession()
    {
        var (alice, bob, aliceId) = await TwoPlayersAsync(name => Session(name, name + _run + "-1"));
        await using var _a = alice;
        await using var _b = bob;
        // This refreshes the session with rebind false. The log must say "sessao renovada", and a
        // Split length of 2 means exactly one "conectado ao relay", so no reconnect happened.
        await alice.SendAsync(new { t = "session", session = new { protocol = 1, api = Api, name = "Alice", nonce = "Alice" + _run + "-2", rebind = false } });
        await Task.Delay(1000);
        string log = File.ReadAllText(Path.Combine(alice.Dir, "bridge.log"));
        Assert.True(log.Contains("sessao renovada") && log.Split("conectado ao relay").Length == 2, log);

        await alice.SendAsync(new { t = "disconnect" });
        // After disconnect Alice is idle with audio off and no roster, and Bob stops listing her.
        var idle = await alice.StatusAsync(s => s["state"]!.GetValue<string>() == "idle" && !s["audio"]!.GetValue<bool>());
        Assert.Null(idle["roster"]);
        await bob.StatusAsync(s => !Lists(s, aliceId));

        await alice.SendAsync(new { t = "session", session = Session("Alice", "Alice" + _run + "-3") });
        await alice.StatusAsync(s => s["state"]!.GetValue<string>() == "online");
        // The "-1" nonce was already used at startup, so reusing it gets need_session instead of
        // going online.
        await alice.SendAsync(new { t = "session", session = Session("Alice", "Alice" + _run + "-1") });
        await alice.WaitAsync("need_session");
    }

    [Fact]
    public async Task Protocol2PrivateCallIsHeardAcrossAReauthorizationAndAnInvalidSessionDropsIt()
    {
        // A 16-byte GUID gives 32 lowercase hex characters, the call id length the protocol 2
        // checks require; both players share it.
        string call = Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());
        object Session(string name) => new
        {
            protocol = 2, api = "https://voice.example/api/voice_v2.php", identityNamespace = new string('a', 64),
            worldId = "golden", characterId = name == "Alice" ? 1 : 2, engineSessionId = new string(name == "Alice" ? 'b' : 'c', 64),
            callId = call, nonce = name + _run
        };
        var (alice, bob, _) = await TwoPlayersAsync(Session);
        await using var _a = alice;
        await using var _b = bob;
        foreach (var game in new[] { alice, bob })
            await game.SendAsync(new { t = "config", speak = "private", ptt = false });
        Assert.True((await HearAsync(bob)).Left > 0.05);

        await Task.Delay(12_000);   // o primeiro ticket (20 s) e renovado 10 s antes de vencer
        string log = File.ReadAllText(Path.Combine(bob.Dir, "bridge.log"));
        // A Split length above 2 means at least two "ticket ok" entries, while the relay
        // connection is still made only once.
        Assert.True(log.Split("ticket ok").Length > 2 && log.Split("conectado ao relay").Length == 2, log);
        Assert.True((await HearAsync(bob)).Left > 0.05);

        // A protocol 2 session with only a one-character callId is invalid, so Bob must fall back
        // to idle.
        await bob.SendAsync(new { t = "session", session = new { protocol = 2, api = "https://voice.example/api/voice_v2.php", callId = "x" } });
        await bob.StatusAsync(s => s["state"]!.GetValue<string>() == "idle");
    }

    [Fact]
    public async Task Protocol3WorldIsHeardAndListenOffDropsIt()
    {
        // Protocol 3 is selected through a game.example api carrying worldId=golden, the form
        // V3Policy.Supported accepts.
        var (alice, bob, _) = await TwoPlayersAsync(name => Session(name, name + _run, "https://game.example/api/voice.php?worldId=golden"));
        await using var _a = alice;
        await using var _b = bob;
        await alice.SendAsync(new { t = "ptt", down = true });
        Assert.True((await HearAsync(bob)).Left > 0.05);
        await Task.Delay(11_000);   // renovacao na metade do ttl (20 s)
        Assert.True((await HearAsync(bob)).Left > 0.05);
        await bob.SendAsync(new { t = "config", listen = new { world = false } });
        Assert.True((await HearAsync(bob)).Left < 0.001);
    }
}
