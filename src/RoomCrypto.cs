/*
 * Encrypts payloads with AES-GCM under the first held key and decrypts with whichever held key
 * authenticates. Sealing, opening and disposal all share one lock.
 */
using System.Security.Cryptography;

namespace DalveRel;

// V2 room AEAD: nonce(12) + ciphertext + tag. Opening tries each
// held room key in turn.
sealed class RoomCrypto : IDisposable
{
    readonly object _gate = new();
    readonly List<AesGcm> _keys = new();

    public RoomCrypto(IEnumerable<byte[]> keys)
    {
        // Keys that are not 32 bytes are skipped without error, so if none qualify, Seal returns
        // null and Open returns false.
        foreach (var k in keys)
            if (k.Length == 32) _keys.Add(new AesGcm(k, 16));
    }

    public byte[]? Seal(ReadOnlySpan<byte> plaintext)
    {
        lock (_gate)
        {
            if (_keys.Count == 0) return null;
            // A 5-byte plaintext gives 33 bytes: nonce at 0–11, ciphertext at 12–16, tag at 17–32.
            var output = new byte[12 + plaintext.Length + 16];
            RandomNumberGenerator.Fill(output.AsSpan(0, 12));
            // Only the first key seals; any later keys are used only for opening.
            _keys[0].Encrypt(output.AsSpan(0, 12), plaintext,
                output.AsSpan(12, plaintext.Length),
                output.AsSpan(12 + plaintext.Length, 16));
            return output;
        }
    }

    public bool Open(ReadOnlySpan<byte> packet, Span<byte> plaintext, out int written)
    {
        written = 0;
        // The minimum of 28 bytes is a packet that carries an empty plaintext.
        if (packet.Length < 12 + 16) return false;
        int length = packet.Length - 12 - 16;
        if (plaintext.Length < length) return false;
        lock (_gate)
        {
            foreach (var key in _keys)
            {
                try
                {
                    key.Decrypt(packet[..12],
                        packet.Slice(12, length),
                        packet.Slice(12 + length, 16),
                        plaintext[..length]);
                    written = length;
                    return true;
                }
                catch (CryptographicException) { }
            }
            // Clears whatever the failed decrypt attempts left in the caller's buffer before
            // reporting failure.
            CryptographicOperations.ZeroMemory(plaintext[..length]);
            return false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var k in _keys) k.Dispose();
            // Emptying the list makes later Seal calls return null and Open calls return false.
            _keys.Clear();
        }
    }
}
