using System.IO;

namespace Shorthand.Core;

/// <summary>Where on disk our per-user folder lives — with an escape hatch for running side by side
/// with an existing install (or for portability via a USB stick).</summary>
public static class Paths
{
    /// <summary>
    /// Set only by Init; when non-null it beats the environment variable and the default folder.
    /// </summary>
    private static string? _override;

    /// <summary>Root folder for every file the app owns. The command-line switch wins over the
    /// environment variable.</summary>
    public static string DataDir
    {
        get
        {
            if (_override != null) return _override;
            string? env = Environment.GetEnvironmentVariable("SHORTHAND_DATA_DIR");
            return string.IsNullOrEmpty(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shorthand")
                : env;
        }
    }

    /// <summary>True when the data folder was chosen explicitly, by switch or by environment variable.</summary>
    public static bool Overridden => _override != null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SHORTHAND_DATA_DIR"));

    public static void Init(string[] args)
    {
        // Only the first "--data" counts; a trailing switch with no value, or an empty value,
        // leaves the default in place.
        int i = Array.IndexOf(args, "--data");
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0) _override = args[i + 1];
    }

    public static string DbFile => Path.Combine(DataDir, "shorthand.db");
    public static string LogFile => Path.Combine(DataDir, "shorthand.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this is cheap to call before
    /// every write.
    /// </summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
