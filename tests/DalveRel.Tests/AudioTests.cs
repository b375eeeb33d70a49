/*
 * Exercises the audio side in process: capture gated by push-to-talk, the microphone switch and
 * voice activation; the mixer's distance and side gains per channel; and the escaping done by the
 * JSON builder. The capture test counts FrameEncoded events in fixed windows while it flips
 * VoiceState flags. The mix tests encode a known sine with Concentus and measure the RMS of the
 * mixer's stereo output.
 */
using System.Text.Json.Nodes;
using Concentus;
using Concentus.Enums;
using Xunit;

namespace DalveRel.Tests;

public class AudioTests
{
    [Fact]
    public async Task CaptureEncodesOnlyWhileThePermitAllows()
    {
        Environment.SetEnvironmentVariable("DALVEREL_MIC_WAV", Wav.Tone());
        var state = new VoiceState();
        using var audio = new AudioEngine(state);
        int frames = 0;
        audio.FrameEncoded += (_, _, _) => Interlocked.Increment(ref frames);
        Assert.True(audio.Start());

        // The first 200 ms let frames still in flight after a state change drain away. The counter
        // is then zeroed, and only the next 400 ms are counted. Interlocked and Volatile keep the
        // count right if the handler runs on another thread.
        async Task<int> Count()
        {
            await Task.Delay(200);
            Interlocked.Exchange(ref frames, 0);
            await Task.Delay(400);
            return Volatile.Read(ref frames);
        }

        Assert.Equal(0, await Count());   // push-to-talk solto
        state.PttDown = true;
        // More than five frames in 400 ms once the key is held, a loose bound that leaves room for
        // timer jitter.
        Assert.True(await Count() > 5);
        // Turning the microphone off must stop encoding even while the key is still held.
        state.MicEnabled = false;
        Assert.Equal(0, await Count());
        state.MicEnabled = true;
        state.PttDown = false;
        state.PushToTalk = false;   // ativacao por voz: o tom alto passa do limiar
        Assert.True(await Count() > 5);
    }

    /// <summary>RMS (esquerdo, direito) de uma voz do canal dado, a dx, dy, depois da rampa de ganho.</summary>
    private static (double Left, double Right) Mix(int dx, int dy, bool spatial = true, VoiceChannel channel = VoiceChannel.World)
    {
        var mixer = new VoiceMixer(new VoiceState { Spatial = spatial });
        var encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // One 20 ms frame is 960 samples at 48 kHz of a 400 Hz sine with peak 8000, so its RMS is
        // about 8000/√2 ≈ 5657.
        var pcm = Enumerable.Range(0, 960).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 400 * i / 48000))).ToArray();
        var opus = new byte[400];
        // Six identical frames (120 ms) from sender 1 at the given offset are pushed, more than
        // the four 960-frame reads below (80 ms) consume.
        for (int i = 0; i < 6; i++)
            mixer.Push(1, channel, opus.AsSpan(0, encoder.Encode(pcm, 960, opus, opus.Length)), dx, dy, 8);
        // Each block holds 960 stereo frames of two 16-bit samples, which is 3840 bytes.
        var block = new byte[960 * 4];
        double left = 0, right = 0;
        for (int b = 0; b < 4; b++)
        {
            mixer.Read(block, 0, block.Length);
            // Block 0 is read but skipped. Blocks 1 to 3 give 3 × 960 = 2880 samples per side,
            // which is the divisor on the return line.
            for (int i = 0; b > 0 && i < block.Length; i += 4)
            {
                left += Math.Pow(BitConverter.ToInt16(block, i), 2);
                right += Math.Pow(BitConverter.ToInt16(block, i + 2), 2);
            }
        }
        return (Math.Sqrt(left / 2880), Math.Sqrt(right / 2880));
    }

    [Fact]
    public void SpatialGainsFollowDistanceAndSideOnTheWorldChannelOnly()
    {
        var near = Mix(0, 0);
        // A centred voice must be loud (above 3000 of the ≈5657 input RMS) and equal on both
        // sides.
        Assert.True(near.Left > 3000 && Math.Abs(near.Left - near.Right) < 1);
        var right = Mix(4, 0);
        var left = Mix(-4, 0);
        // A sender at dx 4 must make the right side at least 1.5 times the left, and a sender at
        // dx −4 the reverse.
        Assert.True(right.Right > 1.5 * right.Left && left.Left > 1.5 * left.Right);
        var far = Mix(0, 30);
        Assert.InRange(far.Left / near.Left, 0.1, 0.14);   // piso de 0.12
        // With spatial off, distance must change nothing.
        Assert.InRange(Mix(0, 30, spatial: false).Left / near.Left, 0.99, 1.01);
        // On the party channel an offset voice keeps full gain; only its right side is checked,
        // against the centred reference.
        Assert.InRange(Mix(4, 0, channel: VoiceChannel.Party).Right / near.Left, 0.99, 1.01);
    }

    [Fact]
    public void JsonEscapesWhatTheGameGetsBack()
    {
        const string text = "a\"b\\c\nd\re\tf\u0001 ação 😀 </x>";
        var json = Json.Object().Add("message", text).Add("n", 1.5).AddArray("ids", new uint[] { 3 }).Build();
        var parsed = JsonNode.Parse(json)!;
        Assert.Equal(text, parsed["message"]!.GetValue<string>());
        Assert.Equal(1.5, parsed["n"]!.GetValue<double>());
        // Every character must be printable ASCII. Control characters, accented letters and each
        // half of the emoji's surrogate pair therefore have to come out as escapes, yet still
        // parse back to the same text.
        Assert.All(json, c => Assert.InRange(c, ' ', '~'));
    }
}
