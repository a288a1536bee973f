using System.Diagnostics;
using Squeeze.Core;
using Xunit;

namespace Squeeze.Tests;

/// <summary>Session and Encoders are static, so every test runs in this one collection, one at a time.</summary>
[CollectionDefinition("Squeeze")]
public sealed class SqueezeCollection : ICollectionFixture<World>;

/// <summary>
/// One world for the whole run: a data folder, a trash, and an engine folder holding ffmpeg.exe
/// and ffprobe.exe links to the machine's own ffmpeg, as Squeeze expects on Windows.
/// </summary>
public sealed class World : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("squeeze-tests-").FullName;
    public readonly Db Db;

    public World()
    {
        var engine = Directory.CreateDirectory(Path.Combine(Root, "engine")).FullName;
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var real = new[] { "/usr/bin/", "/usr/local/bin/" }.Select(d => d + tool).First(File.Exists);
            File.CreateSymbolicLink(Path.Combine(engine, tool + ".exe"), real);
        }
        Environment.SetEnvironmentVariable("SQUEEZE_ENGINE_DIR", engine);
        Environment.SetEnvironmentVariable("SQUEEZE_DATA_DIR", Path.Combine(Root, "data"));
        // The Recycle Bin stand-in is native code, which reads the process's own environment.
        setenv("XDG_DATA_HOME", Path.Combine(Root, "xdg"), 1);
        Db = new Db();
        Session.Init(Db);
        Encoders.Detect(Db).GetAwaiter().GetResult();
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>A short test video made with ffmpeg's own sources: a moving pattern, with a tone unless told otherwise.</summary>
    public static string Video(string name, double seconds = 2, string size = "320x240", bool sound = true, string? folder = null, string extra = "")
    {
        var dir = Directory.CreateDirectory(folder ?? Path.Combine(Root, "videos")).FullName;
        var file = Path.Combine(dir, name);
        var args = $"-v error -y -f lavfi -i testsrc2=size={size}:rate=30:duration={seconds} "
                 + (sound ? $"-f lavfi -i sine=frequency=440:sample_rate=48000:duration={seconds} -c:a libopus -b:a 64k " : "")
                 + $"-c:v libvpx-vp9 -deadline realtime -cpu-used 8 -b:v 1M {extra} \"{file}\"";
        using var p = Process.Start(new ProcessStartInfo(Paths.Ffmpeg, args) { RedirectStandardError = true })!;
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg could not make " + name);
        return file;
    }

    public void Dispose()
    {
        Db.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Each test starts with an empty list and a VP9 recipe, and puts back what it changed.</summary>
public abstract class CleanSession : IDisposable
{
    protected CleanSession()
    {
        Session.Clear();
        Session.SetRecipe(JobTests.Vp9(), "");
    }

    public void Dispose()
    {
        Session.Clear();
        Runner.FreeSpaceOf = Runner.FreeSpace;
    }
}
