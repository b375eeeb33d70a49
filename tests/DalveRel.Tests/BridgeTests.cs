/*
 * Runs the helper as a real process through Game and checks it from outside. The checks cover the
 * bridge.json it writes and removes, its bridge.log, and the replies and close reasons on the
 * control link. Each test holds Game with await using, so its process and connections are disposed
 * when the test ends.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace DalveRel.Tests;

/// <summary>O helper iniciado como processo, com o jogo no canal de controle local.</summary>
public class BridgeTests
{
    [Fact]
    public async Task StartWritesBridgeJsonOneInstancePerNameAndQuitRemovesIt()
    {
        // A fresh directory for each run under the temp folder keeps bridge.json and bridge.log
        // from other runs out of the assertions.
        string dir = Path.Combine(Path.GetTempPath(), "dalverel-tests", Guid.NewGuid().ToString("N"), "voice");
        await using var game = await Game.StartAsync(dir: dir, testInstance: false);
        var bridge = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "bridge.json")))!;
        // The control port must fall in 47811–47815, and the pid must be the helper's own process.
        Assert.InRange(bridge["port"]!.GetValue<int>(), 47811, 47815);
        Assert.Equal(game.Process.Id, bridge["pid"]!.GetValue<int>());
        Assert.Equal("1.3.0", bridge["version"]!.GetValue<string>());

        // A second start in the same directory must give way: exit code 0 within 15 s, with the
        // reason written to the shared log.
        using var second = Game.Run(dir);
        Assert.True(second.WaitForExit(15_000));
        Assert.Equal(0, second.ExitCode);
        Assert.Contains("outra instancia ja esta rodando", File.ReadAllText(Path.Combine(dir, "bridge.log")));

        await game.ConnectAsync();
        // A quit message must end the process with code 0 and remove bridge.json.
        await game.SendAsync(new { t = "quit" });
        Assert.True(game.Process.WaitForExit(15_000));
        Assert.Equal(0, game.Process.ExitCode);
        Assert.False(File.Exists(Path.Combine(dir, "bridge.json")));
    }

    [Fact]
    public async Task ControlLinkGreetsAuthenticatesDeniesAndRefusesASecondClient()
    {
        await using var game = await Game.StartAsync();
        // A wrong token gets a denied message, and then the link must close within about five
        // seconds (50 polls of 100 ms).
        await game.ConnectAsync(token: "token-errado-0123456789");
        await game.WaitAsync("denied");
        for (int i = 0; i < 50 && game.CloseReason == null; i++) await Task.Delay(100);
        Assert.NotNull(game.CloseReason);

        // After the denial, reconnecting with the right token works, and the fresh helper reports
        // idle.
        await game.ConnectAsync();
        var status = await game.StatusAsync(_ => true);
        Assert.Equal("idle", status["state"]!.GetValue<string>());

        await using var intruder = game.Another();
        // While the first client holds the link, a second client, here with no token, must be
        // closed with reason busy.
        await intruder.ConnectAsync(token: null);
        for (int i = 0; i < 50 && intruder.CloseReason == null; i++) await Task.Delay(100);
        Assert.Equal("busy", intruder.CloseReason);
    }

    [Fact]
    public async Task DevicesAndAudioStartWithASessionWhoseVoiceServerIsUnreachable()
    {
        await using var game = await Game.StartAsync();
        // The API points at port 9 on loopback, so the ticket request fails and the state must
        // turn to error with this message.
        await game.ConnectAsync(session: new { protocol = 1, api = "http://127.0.0.1:9/api/voice.php", name = "Alice", nonce = "n1" });
        var status = await game.StatusAsync(s => s["state"]!.GetValue<string>() == "error");
        Assert.Equal("servidor de voz inacessivel", status["message"]!.GetValue<string>());
        // Audio, capture and playback must stay up even though the voice server is out of reach.
        Assert.True(status["audio"]!.GetValue<bool>() && status["capture"]!.GetValue<bool>() && status["playback"]!.GetValue<bool>());

        await game.SendAsync(new { t = "devices" });
        var devices = await game.WaitAsync("devices");
        Assert.Equal("Microfone stand-in", devices["mics"]![0]!.GetValue<string>());
        Assert.Equal("Alto-falante stand-in", devices["speakers"]![0]!.GetValue<string>());

        await game.SendAsync(new { t = "restart_audio" });
        int opened = 0;
        // Counts how often the log names the opened microphone; two means both the start and the
        // restart opened it. The delay sits in the loop's step, so it runs after each check, for
        // up to 5 s.
        for (int i = 0; i < 50 && opened < 2; i++, await Task.Delay(100))
            opened = File.ReadAllText(Path.Combine(game.Dir, "bridge.log")).Split("microfone: Microfone stand-in").Length - 1;
        Assert.Equal(2, opened);
        // Waits until status shows audio and capture running again after the restart.
        await game.StatusAsync(s => s["audio"]!.GetValue<bool>() && s["capture"]!.GetValue<bool>());
    }
}
