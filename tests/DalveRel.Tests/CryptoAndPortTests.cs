/*
 * Unit tests for V3Crypto packet sealing and opening, and for LocalPortPolicy.Resolve.
 * LocalPortPolicy.Resolve maps an instance directory plus an optional argument to a port range.
 * Both crypto ends are built from identical fixed bytes, so a packet one seals the other can open.
 * The tests then vary the tag, the lease, the counter age and the disposal state, and expect each
 * of these to be refused.
 */
using Xunit;

namespace DalveRel.Tests;

public class V3CryptoTests
{
    /// <summary>
    /// Fixed sequences are used so that every context gets the same inputs: Room holds bytes 1..16,
    /// Lease 20..35, Prefix 40..47 and Secret 50..81.
    /// </summary>
    private static readonly byte[] Room = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] Lease = Enumerable.Range(20, 16).Select(i => (byte)i).ToArray();
    private static readonly byte[] Prefix = Enumerable.Range(40, 8).Select(i => (byte)i).ToArray();
    private static readonly byte[] Secret = Enumerable.Range(50, 32).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Only the lease can differ between contexts, so a test can show that a packet sealed under
    /// one lease fails under another.
    /// </summary>
    private static V3Crypto Context(byte[]? lease = null) => new(1, 0, Room, lease ?? Lease, 1, 7, Prefix, Secret);

    [Fact]
    public void APacketSealedByTheSenderOpensOnceInTheReceiversContext()
    {
        using var sender = Context();
        using var receiver = Context();
        byte[] opus = [1, 2, 3, 4, 5];
        var packet = sender.Seal(opus);
        // The packet carries a fixed overhead of 56 + 16 = 72 bytes, so this five-byte payload
        // must seal to 77 bytes.
        Assert.Equal(56 + opus.Length + 16, packet.Length);
        Assert.Equal("GV3A"u8.ToArray(), packet[..4]);

        var output = new byte[400];
        Assert.True(receiver.Open(packet, output, out int count));
        Assert.Equal(opus, output[..count]);
        Assert.False(receiver.Open(packet, output, out _));   // replay
    }

    [Fact]
    public void TamperedOtherLeaseStaleAndDisposedAreRefused()
    {
        using var sender = Context();
        using var receiver = Context();
        var packets = Enumerable.Range(0, 300).Select(_ => sender.Seal(new byte[] { 9, 9, 9 })).ToArray();
        var output = new byte[400];

        var tampered = (byte[])packets[0].Clone();
        // Byte 60 lies past the first 56 bytes, so this flips a bit inside the sealed part of the
        // packet.
        tampered[60] ^= 1;
        Assert.False(receiver.Open(tampered, output, out _));
        Assert.True(receiver.Open(packets[0], output, out _));   // so um tag bom registra o contador

        using (var other = Context(Enumerable.Repeat((byte)7, 16).ToArray()))
            Assert.False(other.Open(packets[1], output, out _));

        // Packets are indexed in sealing order. Once 299 has opened, 299 − 43 = 256 is refused and
        // 299 − 44 = 255 still opens.
        Assert.True(receiver.Open(packets[299], output, out _));
        Assert.False(receiver.Open(packets[43], output, out _));   // 256 atras do maior
        Assert.True(receiver.Open(packets[44], output, out _));

        // After Dispose the two calls behave differently: Open just returns false, while Seal
        // throws.
        receiver.Dispose();
        Assert.False(receiver.Open(packets[45], output, out _));
        Assert.Throws<ObjectDisposedException>(() => receiver.Seal(new byte[] { 1 }));
    }
}

public class LocalPortPolicyTests
{
    /// <summary>
    /// The path is built as temp/parent/key, and the argument list is empty when arg is null.
    /// </summary>
    private static (int, int) Resolve(string parent, string key, string? arg)
        => LocalPortPolicy.Resolve(Path.Combine(Path.GetTempPath(), parent, key), arg == null ? [] : [arg]);

    [Fact]
    public void NormalSharedKeyAndCandidateWorldRanges()
    {
        // The default range has five ports, 47811 to 47815. A numbered shared key under
        // "instances" with a matching argument widens it to 47811–47840, and a "cw" key widens it
        // to 47821–47884. A missing argument, a key starting with 0, or a parent folder other than
        // "instances" all fall back to the default range.
        Assert.Equal((47811, 47815), Resolve("BrivoBex", "voice", null));
        Assert.Equal((47811, 47840), Resolve("instances", "12VoiceInstSharedKey12", "--test-instance=12VoiceInstSharedKey12"));
        string world = "cw" + new string('a', 24);
        Assert.Equal((47821, 47884), Resolve("instances", world, "--test-instance=" + world));
        Assert.Equal((47811, 47815), Resolve("instances", world, null));
        Assert.Equal((47811, 47815), Resolve("instances", "0VoiceInstSharedKey12", "--test-instance=0VoiceInstSharedKey12"));
        Assert.Equal((47811, 47815), Resolve("other", "12VoiceInstSharedKey12", "--test-instance=12VoiceInstSharedKey12"));
    }
}
