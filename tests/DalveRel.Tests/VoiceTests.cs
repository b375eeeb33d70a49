using System.Text.Json.Nodes;
using Xunit;

namespace DalveRel.Tests;

/// <summary>Dois jogadores, cada um com seu helper, pelo stand-in do servidor de voz.</summary>
public class VoiceTests : IClassFixture<StandIn>
{
    private const string Api = "http://127.0.0.1:47810/api/voice.php";

    private static object Session(string name, string nonce, string api = Api) => new { protocol = 1, api, name, nonce };

    private static uint Id(JsonNode status) => status["id"]!.GetValue<uint>();

    private static bool Lists(JsonNode status, uint id)
        => status["roster"]?["peers"]?.AsArray().Any(p => p!["id"]!.GetValue<uint>() == id) == true;

    /// <summary>Espera o alto-falante gravar mais um pouco e mede o que veio depois de agora.</summary>
    private static async Task<(double Left, double Right)> HearAsync(Game listener, int milliseconds = 1500)
    {
        double from = Wav.Seconds(listener.Speaker) + 0.5;
        await Task.Delay(milliseconds);
        return Wav.Rms(listener.Speaker, from);
    }

    private static async Task<(Game Alice, Game Bob, uint AliceId)> TwoPlayersAsync(Func<string, object> session)
    {
        var alice = await Game.StartAsync(Wav.Tone());
        var bob = await Game.StartAsync();
        await alice.ConnectAsync(session: session("Alice"));
        await bob.ConnectAsync(session: session("Bob"));
        var aliceId = Id(await alice.StatusAsync(s => s["state"]!.GetValue<string>() == "online" && Id(s) != 0));
        var bobId = Id(await bob.StatusAsync(s => Lists(s, aliceId) && Id(s) != 0));
        await alice.StatusAsync(s => Lists(s, bobId));
        return (alice, bob, aliceId);
    }

    [Fact]
    public async Task Protocol1AliceIsHeardByBobUntilHeIsMutedOrStopsListening()
    {
        var (alice, bob, aliceId) = await TwoPlayersAsync(name => Session(name, name + "-nonce-1"));
        await using var _ = alice;
        await using var __ = bob;

        Assert.True((await HearAsync(bob)).Left < 0.001);
        await alice.SendAsync(new { t = "ptt", down = true });
        await bob.StatusAsync(s => s["speakers"]!.AsArray().Any(id => id!.GetValue<uint>() == aliceId));
        Assert.True((await HearAsync(bob)).Left > 0.05);

        await bob.SendAsync(new { t = "mute_peers", ids = new[] { aliceId } });
        Assert.True((await HearAsync(bob)).Left < 0.001);
        await bob.SendAsync(new { t = "mute_peers", ids = Array.Empty<uint>() });
        Assert.True((await HearAsync(bob)).Left > 0.05);
        await bob.SendAsync(new { t = "config", listen = new { world = false } });
        Assert.True((await HearAsync(bob)).Left < 0.001);
    }
}
