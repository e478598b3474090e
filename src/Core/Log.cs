/*
 * Appends timestamped lines to the log file in the data folder, one writer at a time under a lock;
 * Error cuts an exception down to its type and the method that threw it.
 */
using System.Diagnostics;
using System.IO;

namespace Shorthand.Core;

/// <summary>Append-only diagnostic log — the only trace left when the app dies for no visible reason.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past 1,000,000 bytes the file is deleted, so the append below starts a fresh
                // log.
                if (f.Exists && f.Length > 1_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void Error(string where, Exception e)
    {
        // Frame 0 is the method that threw; the exception message itself is never logged.
        var site = new StackTrace(e, false).GetFrame(0)?.GetMethod();
        string at = site is null ? "" : $" at {site.DeclaringType?.Name}.{site.Name}";
        Write($"{where}: {e.GetType().Name}{at}");
    }
}
