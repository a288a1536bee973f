using System.IO;

namespace Squeeze.Core;

/// <summary>Where Squeeze keeps its database, its work, and its engine.</summary>
public static class Paths
{
    /// <summary>
    /// Read on every path lookup, so changing it later would split files across two folders.
    /// </summary>
    static string? _override;       // set once, at start-up, before anything is read
    public const string PartSuffix = ".squeeze-part";
    /// <summary>
    /// Priority: --data, then SQUEEZE_DATA_DIR (if not empty), then the local application data
    /// folder.
    /// </summary>
    public static string DataDir => _override ?? (Environment.GetEnvironmentVariable("SQUEEZE_DATA_DIR")
        is { Length: > 0 } env ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Squeeze"));

    public static bool Overridden => _override != null || (Environment.GetEnvironmentVariable("SQUEEZE_DATA_DIR") is { Length: > 0 });

    /// <summary>Take "--data <folder>" off the command line and use it for this whole run, as if it came from the environment.</summary>
    public static void Init(string[] args)
    {
        var i = Array.IndexOf(args, "--data");
        // A flag with no value after it, or an empty value, is ignored.
        if (i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0) _override = args[i + 1];
    }
    public static string DbFile => Path.Combine(DataDir, "squeeze.db");
    public static string LogFile => Path.Combine(DataDir, "squeeze.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");
    public static string InboxDir => Path.Combine(DataDir, "Inbox");
    public static string TempDir => Path.Combine(DataDir, "Temp");

    /// <summary>Portable build: engine\ next to Squeeze.exe. Installed build: SQUEEZE_ENGINE_DIR points at the bundled copy.</summary>
    public static string EngineDir => Environment.GetEnvironmentVariable("SQUEEZE_ENGINE_DIR") is { Length: > 0 } env
        ? env : Path.Combine(AppContext.BaseDirectory, "engine");

    public static string Ffmpeg => Path.Combine(EngineDir, "ffmpeg.exe");
    public static string Ffprobe => Path.Combine(EngineDir, "ffprobe.exe");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>A uniquely named temporary file. Callers own it and should delete it.</summary>
    public static string NewTemp(string extension)
    {
        Directory.CreateDirectory(TempDir);
        // A GUID name means two jobs never share a file.
        return Path.Combine(TempDir, Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// Best effort: files that are locked or protected stay where they are, and nothing is thrown.
    /// </summary>
    public static void ClearTemp()
    {
        try
        {
            if (!Directory.Exists(TempDir)) return;
            foreach (var f in Directory.GetFiles(TempDir)) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
