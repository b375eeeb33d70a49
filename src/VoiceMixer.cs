/*
 * Mixes Opus voice from up to 12 speakers into 48 kHz stereo 16-bit PCM that NAudio pulls through
 * Read. Push finds or creates a SpeakerStream under _gate, then hands it the packet outside the
 * lock. The stream decodes the packet into a 960-sample frame, queues it and sets its pan and
 * volume targets. Read serves bytes from a 20 ms block and calls RenderBlock whenever that block
 * is used up. RenderBlock expires idle streams, takes one frame from each stream, sums the frames
 * and clamps the result to int16. When VoiceState.ReceiveRevision changes, Push and Read drop
 * every stream, and Read also discards the rest of the current block.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace DalveRel;

/// <summary>
/// Mixador de saida: um decodificador Opus por jogador, fila curta contra jitter
/// e um fornecedor estereo que o NAudio drena na taxa exata do dispositivo.
/// </summary>
internal sealed class VoiceMixer : IWaveProvider
{
    private readonly VoiceState _state;
    /// <summary>
    /// 960 stereo int16 frames at 48 kHz are 20 ms, which fits the 960-sample buffers and the 4
    /// bytes per frame in _block.
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(48000, 16, 2);

    private readonly Dictionary<uint, SpeakerStream> _streams = new();
    private readonly object _gate = new();

    // bloco de render em memoria propria (20 ms estereo int16); o read devolve
    // o que faltar do bloco atual e renderiza o proximo, sem depender de quantos
    // bytes o NAudio pedir em cada fatia.
    private readonly float[] _left = new float[960];
    private readonly float[] _right = new float[960];
    private readonly byte[] _block = new byte[960 * 4];
    /// <summary>
    /// Offset and length both start at 0, so the first Read renders a block at once.
    /// </summary>
    private int _blockOffset;
    private int _blockLength;
    private long _receiveRevision;
    private long _readRevision;

    public VoiceMixer(VoiceState state) => _state = state;

    public IReadOnlyCollection<uint> ActiveSpeakers
    {
        get
        {
            lock (_gate)
            {
                var now = Environment.TickCount64;
                // A speaker counts as active for 400 ms after its last packet. The result is an
                // array copy, so callers can iterate it outside the lock.
                return _streams.Where(pair => pair.Value.LastPacket + 400 > now)
                    .Select(pair => pair.Key).ToArray();
            }
        }
    }

    public void Push(uint speakerId, VoiceChannel channel, ReadOnlySpan<byte> opus, int dx, int dy, int prox)
    {
        SpeakerStream? stream;
        lock (_gate)
        {
            if (_receiveRevision != _state.ReceiveRevision)
            {
                _streams.Clear();
                _receiveRevision = _state.ReceiveRevision;
            }

            if (!_streams.TryGetValue(speakerId, out stream))
            {
                // When 12 streams already exist, packets from a new speaker are dropped until a
                // stream is removed or expires.
                if (_streams.Count >= 12)
                    return;
                stream = new SpeakerStream();
                _streams[speakerId] = stream;
                Log.Debug($"nova voz na sala: id={speakerId}");
            }
        }

        // Decoding runs outside _gate, so it does not hold up Read. SpeakerStream guards its queue
        // with its own lock.
        stream.Accept(channel, opus, dx, dy, prox, _state.Spatial);
    }

    public void Remove(uint speakerId)
    {
        lock (_gate)
            _streams.Remove(speakerId);
    }

    public void Clear()
    {
        lock (_gate)
            _streams.Clear();
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_receiveRevision != _state.ReceiveRevision)
            {
                _streams.Clear();
                _receiveRevision = _state.ReceiveRevision;
            }

            if (_readRevision != _state.ReceiveRevision)
            {
                _readRevision = _state.ReceiveRevision;
                // Moving the offset to the end makes the loop render a fresh block instead of
                // playing audio buffered before the change.
                _blockOffset = _blockLength;
            }
        }

        var produced = 0;
        // RenderBlock always fills the whole block, with silence if nobody is speaking, so every
        // Read returns exactly count bytes. For example, a request for 1920 bytes takes half a
        // block, and the next Read gets the other half.
        while (produced < count)
        {
            if (_blockOffset >= _blockLength)
            {
                RenderBlock();
                _blockOffset = 0;
            }

            var copy = Math.Min(count - produced, _blockLength - _blockOffset);
            Buffer.BlockCopy(_block, _blockOffset, buffer, offset + produced, copy);
            _blockOffset += copy;
            produced += copy;
        }
        return produced;
    }

    private void RenderBlock()
    {
        Array.Clear(_left);
        Array.Clear(_right);

        SpeakerStream[] active;
        lock (_gate)
        {
            var now = Environment.TickCount64;
            // Streams with no packet for 15 seconds are removed here.
            foreach (var id in _streams.Where(p => p.Value.LastPacket + 15000 < now).Select(p => p.Key).ToList())
                _streams.Remove(id);
            active = _streams.Values.ToArray();
        }

        foreach (var stream in active)
            stream.MixInto(_left, _right);

        var outputGain = Math.Clamp(_state.OutputGain, 0f, 2f);
        for (var index = 0; index < 960; index++)
        {
            // Clamping before the cast stops loud sums from wrapping around to the opposite sign.
            var left = (short)Math.Clamp(_left[index] * outputGain, short.MinValue, short.MaxValue);
            var right = (short)Math.Clamp(_right[index] * outputGain, short.MinValue, short.MaxValue);
            var position = index * 4;
            // Samples are written little-endian, left channel first, 4 bytes per frame.
            _block[position] = (byte)(left & 0xff);
            _block[position + 1] = (byte)((left >> 8) & 0xff);
            _block[position + 2] = (byte)(right & 0xff);
            _block[position + 3] = (byte)((right >> 8) & 0xff);
        }

        _blockLength = _block.Length;
    }

    private sealed class SpeakerStream
    {
        /// <summary>
        /// Each speaker gets its own mono 48 kHz decoder.
        /// </summary>
        private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(48000, 1);
        private readonly Queue<short[]> _queue = new();
        private readonly object _gate = new();
        private bool _priming = true; // espera encher um pouco antes de reproduzir
        private float _gainLeft = 1f;
        private float _gainRight = 1f;
        private float _targetLeft = 1f;
        private float _targetRight = 1f;

        public long LastPacket { get; private set; }

        public void Accept(VoiceChannel channel, ReadOnlySpan<byte> opus, int dx, int dy, int prox, bool spatial)
        {
            LastPacket = Environment.TickCount64;

            // celula: tudo e direto; proximidade: volume e panorama pela distancia.
            ComputeGains(channel, dx, dy, prox, spatial);

            // Each packet gets a new array because the array itself goes into the queue. If fewer
            // than 960 samples are decoded, the rest stays zero.
            var pcm = new short[960];
            int decoded;
            try
            {
                decoded = _decoder.Decode(opus, pcm, 960, false);
            }
            catch (Exception exception)
            {
                Log.Warn($"decode falhou: {exception.Message}");
                return;
            }

            if (decoded <= 0)
                return;

            lock (_gate)
            {
                _queue.Enqueue(pcm);
                // teto: se o jogador travou, descarta o atraso velho em vez de
                // atrasar a fala a vida inteira.
                while (_queue.Count > 8)
                    _queue.Dequeue();
                // Playback starts only once 3 frames (60 ms) are buffered. The cap above keeps at
                // most 8 frames (160 ms).
                if (_priming && _queue.Count >= 3)
                    _priming = false;
            }
        }

        private void ComputeGains(VoiceChannel channel, int dx, int dy, int prox, bool spatial)
        {
            // Outside the World channel, or with spatial audio off, both channels play at unity
            // gain.
            if (channel != VoiceChannel.World || !spatial)
            {
                _targetLeft = 1f;
                _targetRight = 1f;
                return;
            }

            var range = Math.Max(3, prox);
            var distance = MathF.Sqrt((float)dx * dx + (float)dy * dy);
            // Example: dx=3, dy=4 and prox=10 give distance 5 and a ratio of 0.5. 0.5^1.4 is about
            // 0.379, so volume is about 0.621. The 0.12 floor keeps far speakers faintly audible.
            var volume = Math.Clamp(1f - MathF.Pow(distance / range, 1.4f), 0.12f, 1f);

            // panorama por angulo: dx>0 empurra para a direita, dx<0 para a esquerda.
            var pan = Math.Clamp(dx / (float)range, -1f, 1f);
            // This is constant-power panning: pan 0 gives sqrt(0.5)*1.414, about 1, on each side.
            // With pan 0.3 and volume 0.621, left is about 0.52 and right about 0.71.
            _targetLeft = volume * MathF.Sqrt((1f - pan) * 0.5f) * 1.414f;
            _targetRight = volume * MathF.Sqrt((1f + pan) * 0.5f) * 1.414f;
        }

        /// <summary>Mistura um frame nos acumuladores, aplicando o ganho suavizado.</summary>
        public void MixInto(float[] left, float[] right)
        {
            short[]? pcm = null;
            lock (_gate)
            {
                // Only one frame per stream is taken per 20 ms block, matching the rate at which
                // packets arrive.
                if (!_priming && _queue.Count > 0)
                {
                    pcm = _queue.Dequeue();
                }
                else if (_queue.Count == 0 && Environment.TickCount64 - LastPacket > 220)
                {
                    // When the queue is empty and no packet has come for 220 ms, the stream goes
                    // back to priming, so the next utterance rebuffers 3 frames.
                    _priming = true; // pausa da fala: voltar a encher antes de tocar
                }
            }

            if (pcm == null)
                return;

            for (var index = 0; index < 960; index++)
            {
                // The gain ramps linearly from the last applied gain to the current target across
                // the frame, reaching the target at the last sample, so pan changes do not click.
                var progress = (index + 1) / 960f;
                var gl = _gainLeft + (_targetLeft - _gainLeft) * progress;
                var gr = _gainRight + (_targetRight - _gainRight) * progress;
                left[index] += pcm[index] * gl;
                right[index] += pcm[index] * gr;
            }

            // The gains move to the targets only when a frame is actually mixed.
            _gainLeft = _targetLeft;
            _gainRight = _targetRight;
        }
    }
}
