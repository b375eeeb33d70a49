/*
 * Captures 48 kHz mono microphone audio, applies gain and a voice-activity gate, encodes whole
 * 960-sample frames to Opus while speaking, and hands each packet to FrameEncoded subscribers. In
 * the other direction, Deliver pushes received Opus packets into a VoiceMixer that plays them
 * through a wave output device. Start opens playback and capture independently under _gate, so one
 * can fail while the other keeps running. OnCaptured reads transmit permission from VoiceState on
 * every buffer and discards buffered audio whenever the returned revision changes. Stop tears down
 * both devices and resets the buffer, level and speaking flag.
 */
using System.Text.Json;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;

namespace DalveRel;

/// <summary>
/// Motor de voz: captura o microfone com baixa latencia, codifica em Opus e
/// reproduz as vozes dos outros jogadores na saida de audio.
/// </summary>
internal sealed class AudioEngine : IDisposable
{
    private readonly VoiceState _state;
    private WaveInEvent? _capture;
    private WaveOutEvent? _output;
    private IOpusEncoder? _encoder;
    private VoiceMixer? _mixer;

    private readonly object _gate = new();
    /// <summary>
    /// Holds up to eight 20 ms frames of 960 samples each; samples arriving once it is full are
    /// dropped rather than queued.
    /// </summary>
    private readonly short[] _pending = new short[960 * 8];
    private int _pendingCount;
    private readonly byte[] _encodeBuffer = new byte[400];
    /// <summary>
    /// Revision seen on the previous capture callback; when a different one arrives, pending
    /// samples and the voice hold are discarded.
    /// </summary>
    private long _pendingRevision = -1;
    /// <summary>
    /// Environment.TickCount64 deadline until which the gate stays open after the last loud buffer.
    /// </summary>
    private long _voiceHoldUntil;
    private float _micLevel;
    private bool _speaking;

    public AudioEngine(VoiceState state) => _state = state;

    public event Action<byte[], long, VoiceChannel>? FrameEncoded;

    public float MicLevel => _micLevel;
    public bool Speaking => _speaking;
    public string? LastError { get; private set; }
    public bool Running { get; private set; }
    public bool CaptureReady { get; private set; }
    public bool PlaybackReady { get; private set; }

    public bool Start()
    {
        lock (_gate)
        {
            if (Running)
                return true;

            LastError = null;
            CaptureReady = false;
            PlaybackReady = false;
            // Each start builds a fresh mixer, so no speaker state survives a restart.
            _mixer = new VoiceMixer(_state);

            try
            {
                // Playback is opened first, and its failure is caught here so capture can still
                // start.
                var deviceIndex = FindOutputDevice(_state.SpeakerDevice);
                _output = new WaveOutEvent
                {
                    DeviceNumber = deviceIndex,
                    DesiredLatency = 100,
                    NumberOfBuffers = 4,
                };
                _output.Init(_mixer);
                _output.Play();
                PlaybackReady = true;
                Log.Info($"saida de audio: {DescribeOutput(deviceIndex)}");
            }
            catch (Exception exception)
            {
                LastError = "saida de audio indisponivel";
                Log.Error("falha ao abrir a saida de audio", exception);
                // Disposes a device that was created but failed in Init or Play.
                _output?.Dispose();
                _output = null;
            }

            try
            {
                _encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                _encoder.Bitrate = 24000;
                _encoder.UseVBR = true;
                _encoder.UseDTX = true;
                _encoder.Complexity = 5;
                _encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
                _encoder.UseInbandFEC = true;
                _encoder.PacketLossPercent = 10;

                // Throwing lands in the catch below, leaving CaptureReady false and the encoder
                // cleared.
                if (WaveInEvent.DeviceCount <= 0)
                    throw new InvalidOperationException("nenhum microfone encontrado");

                var deviceIndex = FindInputDevice(_state.MicDevice);
                _capture = new WaveInEvent
                {
                    DeviceNumber = deviceIndex,
                    WaveFormat = new WaveFormat(48000, 16, 1),
                    // 20 ms cai exatamente no tamanho do frame Opus: menor latencia
                    // possivel com internet, sem remendar pacotes parciais.
                    BufferMilliseconds = 20,
                    NumberOfBuffers = 3,
                };
                _capture.DataAvailable += OnCaptured;
                _capture.RecordingStopped += OnRecordingStopped;
                _capture.StartRecording();
                CaptureReady = true;
                Log.Info($"microfone: {DescribeInput(deviceIndex)}");
            }
            catch (Exception exception)
            {
                LastError = "microfone indisponivel";
                Log.Error("falha ao abrir o microfone", exception);
                if (_capture != null)
                {
                    _capture.DataAvailable -= OnCaptured;
                    _capture.RecordingStopped -= OnRecordingStopped;
                    _capture.Dispose();
                }
                _capture = null;
                // With no encoder, OnCaptured returns at once even if a late callback arrives.
                _encoder = null;
            }

            // Either direction alone counts as running; only when both failed are the leftovers
            // released.
            Running = CaptureReady || PlaybackReady;
            if (!Running)
                StopInternal();
            return Running;
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopInternal();
    }

    private void StopInternal()
    {
        Running = false;
        CaptureReady = false;
        PlaybackReady = false;

        // Capture and output are stopped in separate try blocks, so a failure in one still lets
        // the other be released.
        try
        {
            if (_capture != null)
            {
                _capture.DataAvailable -= OnCaptured;
                _capture.RecordingStopped -= OnRecordingStopped;
                _capture.StopRecording();
                _capture.Dispose();
            }
        }
        catch (Exception exception)
        {
            Log.Warn($"erro ao parar captura: {exception.Message}");
        }
        // Cleared even when stopping threw, so the next Start creates a new device.
        _capture = null;

        try
        {
            _output?.Stop();
            _output?.Dispose();
        }
        catch (Exception exception)
        {
            Log.Warn($"erro ao parar saida: {exception.Message}");
        }
        _output = null;

        _mixer?.Clear();
        _mixer = null;
        _encoder = null;
        _pendingCount = 0;
        _speaking = false;
        _micLevel = 0f;
    }

    /// <summary>Reaplica o dispositivo escolhido reiniciando o motor se necessario.</summary>
    public bool Restart()
    {
        _state.InvalidateTransmit();
        // Stop runs even when nothing is running, and Restart returns Start's result.
        Stop();
        return Start();
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only records the error; Running and CaptureReady keep their values.
        if (e.Exception != null)
        {
            LastError = e.Exception.Message;
            Log.Error("captura interrompida", e.Exception);
        }
    }

    private void OnCaptured(object? sender, WaveInEventArgs args)
    {
        var encoder = _encoder;
        if (encoder == null)
            return;

        var (revision, channel, open, force) = _state.CapturePermit();
        if (_pendingRevision != revision)
        {
            _pendingCount = 0;
            _voiceHoldUntil = 0;
            _pendingRevision = revision;
        }

        // Samples are 16-bit little-endian, two bytes each; a 20 ms buffer gives 1920 bytes, or
        // 960 samples.
        var samples = args.BytesRecorded / 2;
        if (samples <= 0)
            return;

        var gain = Math.Clamp(_state.MicGain, 0.1f, 4.0f);
        double sum = 0;
        for (var index = 0; index < samples; index++)
        {
            var raw = (short)(args.Buffer[index * 2] | (args.Buffer[index * 2 + 1] << 8));
            var boosted = raw * gain;
            sum += (double)raw * raw;

            if (_pendingCount < _pending.Length)
                _pending[_pendingCount++] = (short)Math.Clamp(boosted, short.MinValue, short.MaxValue);
        }

        var rms = (float)Math.Sqrt(sum / samples) / 32768f * gain;
        // The level rises instantly but decays smoothly: at level 0.5 with rms 0.1 it becomes
        // 0.5*0.82 + 0.1*0.18 = 0.428.
        _micLevel = rms > _micLevel ? rms : _micLevel * 0.82f + rms * 0.18f;

        var now = Environment.TickCount64;
        // Hysteresis keeps speech from cutting out. While the hold is active the threshold drops
        // to 55%, so a VadThreshold of 0.02 becomes 0.011.
        var threshold = _voiceHoldUntil > now ? _state.VadThreshold * 0.55f : _state.VadThreshold;
        // Each loud buffer extends the hold to 600 ms from now.
        if (open && rms > threshold)
            _voiceHoldUntil = now + 600;

        // force skips the level check but still requires open.
        var speaking = open && (force || _voiceHoldUntil > now);
        _speaking = speaking;

        // Encodes every complete 960-sample frame and keeps any remainder for the next callback.
        while (_pendingCount >= 960)
        {
            if (speaking)
            {
                try
                {
                    var length = encoder.Encode(_pending.AsSpan(0, 960),
                        960, _encodeBuffer, _encodeBuffer.Length);
                    // Packets of two bytes or fewer are not sent. ToArray gives the handler its
                    // own copy, because _encodeBuffer is reused for the next frame.
                    if (length > 2)
                        FrameEncoded?.Invoke(_encodeBuffer.AsSpan(0, length).ToArray(), revision, channel);
                }
                catch (Exception exception)
                {
                    Log.Warn($"encode falhou: {exception.Message}");
                }
            }

            // consome o frame mesmo em silencio: mantem a fala em tempo real.
            _pendingCount -= 960;
            // Moves the leftover samples to the front so the next frame starts at index 0.
            if (_pendingCount > 0)
                Array.Copy(_pending, 960, _pending, 0, _pendingCount);
        }
    }

    /// <summary>
    /// Packets and removals are ignored while the engine is stopped, because _mixer is then null.
    /// </summary>
    public void Deliver(uint speakerId, VoiceChannel channel, ReadOnlySpan<byte> opus, int dx, int dy, int prox)
        => _mixer?.Push(speakerId, channel, opus, dx, dy, prox);

    public void Forget(uint speakerId) => _mixer?.Remove(speakerId);

    /// <summary>Vozes sendo recebidas recentemente (para diagnostico).</summary>
    public IReadOnlyCollection<uint> ActiveSpeakers => _mixer?.ActiveSpeakers ?? Array.Empty<uint>();

    // ------------------------------------------------------- dispositivos

    public static List<string> InputDevices()
    {
        var names = new List<string>();
        for (var index = 0; index < WaveInEvent.DeviceCount; index++)
            names.Add(WaveInEvent.GetCapabilities(index).ProductName);
        return names;
    }

    public static List<string> OutputDevices()
    {
        var names = new List<string>();
        for (var index = 0; index < WaveOut.DeviceCount; index++)
            names.Add(WaveOut.GetCapabilities(index).ProductName);
        return names;
    }

    /// <summary>
    /// Returns the first device whose name starts with the given text, ignoring case. An empty name
    /// or no match selects device 0.
    /// </summary>
    private static int FindInputDevice(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return 0;
        for (var index = 0; index < WaveInEvent.DeviceCount; index++)
        {
            if (WaveInEvent.GetCapabilities(index).ProductName.StartsWith(name,
                StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return 0;
    }

    /// <summary>
    /// Same prefix match as FindInputDevice, but it falls back to -1 instead of 0.
    /// </summary>
    private static int FindOutputDevice(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return -1; // padrao do sistema
        for (var index = 0; index < WaveOut.DeviceCount; index++)
        {
            if (WaveOut.GetCapabilities(index).ProductName.StartsWith(name,
                StringComparison.OrdinalIgnoreCase))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Indexes outside the device range, such as -1, are reported as "padrao".
    /// </summary>
    private static string DescribeInput(int index)
        => index >= 0 && index < WaveInEvent.DeviceCount
            ? WaveInEvent.GetCapabilities(index).ProductName : "padrao";

    private static string DescribeOutput(int index)
        => index >= 0 && index < WaveOut.DeviceCount
            ? WaveOut.GetCapabilities(index).ProductName : "padrao";

    /// <summary>
    /// Dispose only stops the engine, so Start can open the devices again afterwards.
    /// </summary>
    public void Dispose() => Stop();
}
