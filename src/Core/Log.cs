/*
 * Appends timestamped lines to the log file under a single lock, so concurrent writers cannot
 * interleave. Once the file passes about 2 MB it is deleted first, and any failure is swallowed so
 * logging never reaches the caller.
 */
using System.IO;

namespace Squeeze.Core;

/// <summary>An append-only text log, started afresh when it grows large.</summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Deleting rather than trimming means the next line starts a fresh file.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
