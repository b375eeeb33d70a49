/*
 * Picks the inclusive port range that LocalControl scans, from the data directory's name and the
 * command-line arguments. A directory counts as a test instance only if its parent is "instances"
 * and its name is at most 40 ASCII letters or digits. Exactly one --test-instance= argument must
 * also name it. Such names starting with "cw" and at least 26 long get 64 ports, and a positive
 * number before one of three suffixes gets 30. Everything else gets 5.
 */
namespace DalveRel;

internal static class LocalPortPolicy
{
    public static (int First, int Last) Resolve(string directory, string[] args)
    {
        // Trailing separators are trimmed so "x/instances/abc/" yields "abc", not an empty name.
        string key = Path.GetFileName(Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        bool testInstanceDirectory =
            Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))) == "instances" &&
            key.Length <= 40 && key.All(c => c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' or >= '0' and <= '9') &&
            args.Count(a => a.StartsWith("--test-instance=", StringComparison.OrdinalIgnoreCase)) == 1 &&
            args.Any(a => a == "--test-instance=" + key);
        bool candidateWorldBridge = testInstanceDirectory && key.StartsWith("cw", StringComparison.Ordinal) &&
            key.Length >= 26;
        if (candidateWorldBridge)
            return (47821, 47884);
        // Example: "42VoiceInstSharedKey130" leaves "42" and gets 47811..47840, while
        // "0VoiceInstSharedKey12" falls through to the default.
        foreach (var suffix in new[] { "VoiceInstSharedKey130", "VoiceInstSharedKey120", "VoiceInstSharedKey12" })
        {
            if (testInstanceDirectory && key.EndsWith(suffix, StringComparison.Ordinal))
            {
                string allocation = key[..^suffix.Length];
                if (allocation.Length > 0 && allocation.All(c => c is >= '0' and <= '9') &&
                    int.TryParse(allocation, out int parsed) && parsed > 0)
                    return (47811, 47840);
            }
        }
        return (47811, 47815);
    }
}
