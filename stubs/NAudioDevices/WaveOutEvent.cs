// Stand-in dos dispositivos de som do Windows (winmm), que esta maquina nao tem:
// um unico alto-falante, que puxa do IWaveProvider em tempo real e grava o que
// recebe no WAV de DALVEREL_SPEAKER_WAV (gravado aos poucos), ou descarta.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// Fakes one speaker: a stopwatch-paced background thread pulls slices from the provider and
/// appends them to the DALVEREL_SPEAKER_WAV file, or discards them.
/// </summary>
public readonly record struct WaveOutCapabilities(string ProductName);

public static class WaveOut
{
    public static int DeviceCount => 1;

    public static WaveOutCapabilities GetCapabilities(int device) => new("Alto-falante stand-in");
}

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _source;
    private WaveFileWriter? _writer;
    private Thread? _thread;
    private volatile bool _playing;

    public int DeviceNumber { get; set; } = -1;
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;

    public void Init(IWaveProvider provider) => _source = provider;

    public void Play()
    {
        if (_source == null)
            throw new InvalidOperationException("Init antes de Play");
        if (_playing)
            return;
        string? path = Environment.GetEnvironmentVariable("DALVEREL_SPEAKER_WAV");
        if (!string.IsNullOrEmpty(path))
            _writer ??= new WaveFileWriter(path, _source.WaveFormat);
        _playing = true;
        _thread = new Thread(Pump) { IsBackground = true, Name = "alto-falante stand-in" };
        _thread.Start();
    }

    public void Stop()
    {
        _playing = false;
        if (_thread != null && _thread != Thread.CurrentThread)
            _thread.Join();
        _thread = null;
    }

    private void Pump()
    {
        var source = _source!;
        int slice = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
        var format = source.WaveFormat;
        var buffer = new byte[format.AverageBytesPerSecond * slice / 1000 / format.BlockAlign * format.BlockAlign];
        var clock = Stopwatch.StartNew();
        for (long block = 1; _playing; block++)
        {
            // A zero-byte read does not stop playback here, unlike NAudio's WaveOutEvent.
            int read = source.Read(buffer, 0, buffer.Length);
            if (_writer != null && read > 0)
            {
                _writer.Write(buffer, 0, read);
                _writer.Flush();
            }
            long wait = block * slice - clock.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)wait);
        }
    }

    public void Dispose()
    {
        Stop();
        _writer?.Dispose();
        _writer = null;
    }
}
