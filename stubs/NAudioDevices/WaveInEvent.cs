// Stand-in dos dispositivos de som do Windows (winmm), que esta maquina nao tem:
// um unico microfone, que toca em loop o WAV de DALVEREL_MIC_WAV (48 kHz, 16 bits,
// mono) ou silencio, entregando BufferMilliseconds de amostras a cada BufferMilliseconds.
using System.Diagnostics;

namespace NAudio.Wave;

/// <summary>
/// Fakes one microphone: a stopwatch-paced background thread passes DataAvailable
/// BufferMilliseconds of audio per block, looped from the DALVEREL_MIC_WAV file or left silent, and
/// raises RecordingStopped when it ends.
/// </summary>
public readonly record struct WaveInCapabilities(string ProductName);

public sealed class WaveInEvent : IDisposable
{
    private Thread? _thread;
    private WaveFileReader? _reader;
    private volatile bool _recording;

    public static int DeviceCount => 1;

    /// <summary>
    /// Every device number gets the same name here, while NAudio asks the driver and throws for a
    /// device that does not exist.
    /// </summary>
    public static WaveInCapabilities GetCapabilities(int device) => new("Microfone stand-in");

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public int NumberOfBuffers { get; set; } = 2;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_recording)
            throw new InvalidOperationException("ja esta gravando");
        string? path = Environment.GetEnvironmentVariable("DALVEREL_MIC_WAV");
        if (!string.IsNullOrEmpty(path))
        {
            _reader = new WaveFileReader(path);
            var format = _reader.WaveFormat;
            if (format.SampleRate != WaveFormat.SampleRate || format.BitsPerSample != WaveFormat.BitsPerSample
                || format.Channels != WaveFormat.Channels || _reader.Length == 0)
            {
                _reader.Dispose();
                _reader = null;
                throw new InvalidDataException($"{path}: o WAV precisa ser {WaveFormat} e nao vazio");
            }
        }
        _recording = true;
        _thread = new Thread(Record) { IsBackground = true, Name = "microfone stand-in" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _recording = false;
        if (_thread != null && _thread != Thread.CurrentThread)
            _thread.Join();
        _thread = null;
    }

    private void Record()
    {
        Exception? failure = null;
        try
        {
            var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
            var clock = Stopwatch.StartNew();
            for (long block = 1; _recording; block++)
            {
                Array.Clear(buffer);
                for (int filled = 0, read; _reader != null && filled < buffer.Length; filled += read)
                {
                    read = _reader.Read(buffer, filled, buffer.Length - filled);
                    if (read == 0)
                        _reader.Position = 0;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                long wait = block * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            _reader?.Dispose();
            _reader = null;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    public void Dispose() => StopRecording();
}
