/*
 * Seals and opens voice frames with AES-GCM, under a key derived by HKDF-SHA256 from the secret,
 * with the room as salt and the world, channel, lease, sender and epoch in the info. Each packet
 * is a 56-byte header, then the ciphertext, then a 16-byte tag. The header is authenticated as
 * associated data and must match, byte for byte, the one this instance would build. Seal draws
 * counters from a running count, and Open rejects repeated counters and counters 256 or more below
 * the highest accepted. Seal, Open and Dispose share one lock.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalveRel;

sealed class V3Crypto : IDisposable
{
    readonly object _gate = new();
    readonly AesGcm _aes;
    readonly byte[] _room;
    readonly byte[] _lease;
    readonly byte[] _prefix;
    readonly uint _epoch;
    readonly ulong _sender;
    readonly byte _channel;
    /// <summary>
    /// Counters accepted recently; pruning keeps only those inside the 256-counter window below
    /// _highest.
    /// </summary>
    readonly HashSet<uint> _seen = new();
    uint _highest;
    bool _hasHighest;
    bool _disposed;
    /// <summary>
    /// Next outgoing counter. It is kept as ulong so that running past uint.MaxValue can be
    /// detected instead of wrapping.
    /// </summary>
    ulong _next;

    public V3Crypto(byte world, byte channel, byte[] room, byte[] lease, uint epoch,
        ulong sender, byte[] prefix, byte[] secret)
    {
        if (world is < 1 or > 3 || channel > 3 || room.Length != 16 || lease.Length != 16 ||
            epoch == 0 || sender == 0 || prefix.Length != 8 || secret.Length != 32)
            throw new InvalidDataException("invalid voice crypto context");
        _room = (byte[])room.Clone(); _lease = (byte[])lease.Clone(); _prefix = (byte[])prefix.Clone();
        _epoch = epoch; _sender = sender; _channel = channel;
        var label = Encoding.UTF8.GetBytes("DalveRel/v3/sender\0");
        // Info layout: label, world byte, channel byte, 16-byte lease, 8-byte sender, 4-byte
        // epoch, both little-endian, which gives the offsets +18 and +26.
        var info = new byte[label.Length + 2 + 16 + 8 + 4];
        label.CopyTo(info, 0); info[label.Length] = world; info[label.Length + 1] = channel;
        lease.CopyTo(info, label.Length + 2);
        BinaryPrimitives.WriteUInt64LittleEndian(info.AsSpan(label.Length + 18), sender);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(label.Length + 26), epoch);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, room, info);
        // The derived key is zeroed once AesGcm holds it, even if construction throws.
        try { _aes = new AesGcm(key, 16); } finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Writes magic at 0, room at 4, lease at 20, epoch at 36, sender at 40, counter at 48, channel
    /// at 52, a zero byte at 53 and the payload length at 54, filling 56 bytes.
    /// </summary>
    void Header(Span<byte> header, uint counter, ushort size)
    {
        "GV3A"u8.CopyTo(header); _room.CopyTo(header.Slice(4, 16)); _lease.CopyTo(header.Slice(20, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(36, 4), _epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(header.Slice(40, 8), _sender);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(48, 4), counter);
        header[52] = _channel; header[53] = 0; BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(54, 2), size);
    }

    public byte[] Seal(ReadOnlySpan<byte> opus)
    {
        if (opus.Length is < 1 or > 400) throw new InvalidDataException("voice frame size");
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_next > uint.MaxValue) throw new InvalidDataException("voice counter exhausted");
            var counter = (uint)_next++;
            var packet = new byte[56 + opus.Length + 16];
            Header(packet, counter, (ushort)opus.Length);
            // The nonce is the 8-byte prefix followed by the counter, so each counter value yields
            // a distinct nonce within one instance.
            _aes.Encrypt(Nonce(counter), opus, packet.AsSpan(56, opus.Length), packet.AsSpan(56 + opus.Length), packet.AsSpan(0, 56));
            return packet;
        }
    }

    public bool Open(ReadOnlySpan<byte> packet, Span<byte> opus, out int count)
    {
        count = 0;
        // 73 is 56 + 1 + 16 and 472 is 56 + 400 + 16, the bounds of what Seal produces.
        if (packet.Length is < 73 or > 472) return false;
        var size = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(54, 2));
        var counter = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(48, 4));
        // For example, a size field of 100 requires exactly 172 bytes.
        if (packet.Length != 56 + size + 16 || opus.Length < size) return false;
        Span<byte> expected = stackalloc byte[56];
        lock (_gate)
        {
            if (_disposed) return false;
            Header(expected, counter, size);
            // Comparing against a locally built header drops packets from any other room, lease,
            // epoch, sender or channel before decryption.
            if (!packet[..56].SequenceEqual(expected) || _seen.Contains(counter) || (_hasHighest && IsStale(counter))) return false;
            try { _aes.Decrypt(Nonce(counter), packet.Slice(56, size), packet.Slice(56 + size, 16), opus[..size], packet[..56]); }
            catch (CryptographicException) { CryptographicOperations.ZeroMemory(opus[..size]); return false; }
            _seen.Add(counter);
            // For example, with _highest at 300, counter 44 is stale (gap 256) and is pruned,
            // while 45 is still accepted if unseen.
            if (!_hasHighest || counter > _highest) { _highest = counter; _hasHighest = true; _seen.RemoveWhere(IsStale); }
            count = size;
            return true;
        }
    }

    byte[] Nonce(uint counter)
    {
        var nonce = new byte[12];
        _prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8), counter);
        return nonce;
    }

    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _aes.Dispose(); _seen.Clear(); } }
    bool IsStale(uint value) => value < _highest && _highest - value >= 256;
}
