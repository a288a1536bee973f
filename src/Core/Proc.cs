using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Squeeze.Core;

/// <summary>Runs the engine (ffmpeg and ffprobe) with its arguments passed one by one, never joined into a line.</summary>
public static class Proc
{
    public sealed record Result(int Code, string Out, string Err)
    {
        /// <summary>The last thing the engine complained about: usually the line that says why.</summary>
        public string LastError => Err.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
    }

    /// <summary>
    /// Starts the engine with every pipe redirected. <paramref name="low"/> lowers its priority so
    /// the PC stays usable; <paramref name="binary"/> says standard output is read as bytes (frames),
    /// not as lines of text.
    /// </summary>
    public static Process Start(string exe, IEnumerable<string> args, bool low, bool binary)
    {
        // Checked here, so a missing engine is reported as that rather than as a damaged video.
        if (!File.Exists(exe))
            throw new FileNotFoundException($"Squeeze's video engine is missing: {Path.GetFileName(exe)} is not in {Path.GetDirectoryName(exe)}. Reinstall Squeeze, or put ffmpeg.exe and ffprobe.exe back in that folder.", exe);
        var si = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // File names in the engine's messages come through whole, whatever the console's code page.
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (!binary) si.StandardOutputEncoding = Encoding.UTF8;
        foreach (var a in args) si.ArgumentList.Add(a);
        var p = Process.Start(si) ?? throw new InvalidOperationException("The video engine did not start.");
        if (low)
        {
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }   // it has already finished
        }
        return p;
    }

    /// <summary>
    /// Runs to the end and collects what was said. A timeout kills it and gives code -1; a
    /// cancel kills it and throws. <paramref name="keep"/> keeps the normal priority for work
    /// with a time limit of its own, and <paramref name="useEverything"/> does the same when the
    /// person has asked Squeeze to use the whole PC.
    /// </summary>
    public static async Task<Result> Run(string exe, IEnumerable<string> args, CancellationToken cancel = default,
                                         int timeoutMs = Timeout.Infinite, bool keep = false, bool useEverything = false)
    {
        using var p = Start(exe, args, !keep && !useEverything, false);
        p.StandardInput.Close();
        // Both pipes are read at once, so a full one can never stall the engine.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(timeoutMs);
        try
        {
            await p.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            Kill(p);
            cancel.ThrowIfCancellationRequested();
            return new Result(-1, await output, await error + $"\nIt took longer than {timeoutMs / 1000} s and was stopped.");
        }
        return new Result(p.ExitCode, await output, await error);
    }

    /// <summary>Runs to the end and gives back standard output as bytes: a picture. Throws when none came.</summary>
    public static async Task<byte[]> RunBytes(string exe, IEnumerable<string> args, CancellationToken cancel = default)
    {
        using var p = Start(exe, args, true, true);
        p.StandardInput.Close();
        using var reg = cancel.Register(() => Kill(p));
        var error = p.StandardError.ReadToEndAsync();
        using var bytes = new MemoryStream();
        await p.StandardOutput.BaseStream.CopyToAsync(bytes, CancellationToken.None);
        await p.WaitForExitAsync(CancellationToken.None);
        cancel.ThrowIfCancellationRequested();
        if (p.ExitCode != 0 || bytes.Length == 0)
            throw new IOException("The engine gave no picture: " + new Result(p.ExitCode, "", await error).LastError);
        return bytes.ToArray();
    }

    /// <summary>Ends the process and anything it started; one that has already gone is no error.</summary>
    public static void Kill(Process? p)
    {
        try { if (p is { HasExited: false }) p.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }
}
