/*
 * Appends timestamped, level-tagged lines to bridge.log in the directory given to Init and keeps
 * at most one rotated copy. Until Init has run, _path is empty and every write is dropped.
 */
using System.Text;

namespace DalveRel;

/// <summary>
/// Log em arquivo (bridge.log), rotacionado em 512 KB.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private static string _path = "";

    public static void Init(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "bridge.log");
        try
        {
            var info = new FileInfo(_path);
            // Checked only at startup: a log over 524,288 bytes becomes bridge.log.1, replacing
            // any earlier copy.
            if (info.Exists && info.Length > 524_288)
            {
                var old = _path + ".1";
                File.Delete(old);
                File.Move(_path, old);
            }
        }
        catch (IOException) { }
        Info("--- DalveRel 1.3.0 iniciado ---");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Debug(string message) => Write("DBUG", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERRO", ex == null ? message : $"{message}: {ex.GetType().Name} {ex.Message}");

    private static void Write(string level, string message)
    {
        if (_path.Length == 0) return;
        // Local time with milliseconds; the lock serializes appends from all threads, and I/O
        // failures drop the line.
        string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}\n";
        lock (Gate)
        {
            try { File.AppendAllText(_path, line, Encoding.UTF8); }
            catch (IOException) { }
        }
    }
}
