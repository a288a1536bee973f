using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Squeeze.Core;

/// <summary>The queue's buttons - pause, skip, stop - and the answers that hold for the rest of it.</summary>
public sealed class RunControl
{
    readonly CancellationTokenSource _stop = new();
    readonly object _gate = new();
    Process? _process;

    /// <summary>Asks what to do when a result's name is taken; null means nobody can be asked.</summary>
    public Func<string, (ExistsKind, bool)>? AskExists;
    /// <summary>An answer given "for the rest of the queue".</summary>
    public ExistsKind? ExistsForAll;

    public CancellationToken Token => _stop.Token;
    public bool Cancelled => _stop.IsCancellationRequested;
    /// <summary>Set by Skip; the run clears it once the video has been skipped, or is over.</summary>
    public volatile bool SkipCurrent;
    public bool Paused { get; private set; }

    public void Cancel()
    {
        _stop.Cancel();
        // A suspended engine is woken so that it can be stopped and its pipes closed.
        Resume();
    }

    /// <summary>Ends the current encode only; the queue goes on with the next video.</summary>
    public void Skip()
    {
        lock (_gate)
        {
            SkipCurrent = true;
            Proc.Kill(_process);
        }
    }

    /// <summary>
    /// Suspends the engine: its standard input is closed, so it cannot be asked to wait. While
    /// paused the PC is allowed to sleep again.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (Paused) return;
            Paused = true;
            if (_process != null) Suspend(_process, true);
        }
        KeepAwake.Release();
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (!Paused) return;
            Paused = false;
            if (_process != null) Suspend(_process, false);
        }
        if (!Cancelled) KeepAwake.Hold();
    }

    /// <summary>The engine now working, or null between encodes. One attached while paused starts suspended.</summary>
    public void Attach(Process? process)
    {
        lock (_gate)
        {
            _process = process;
            if (process != null && Paused) Suspend(process, true);
        }
    }

    const uint ProcessSuspendResume = 0x0800;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(IntPtr process);

    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(IntPtr process);

    static void Suspend(Process p, bool suspend)
    {
        try
        {
            // Opened by its id, so the handle carries only the right to suspend and resume.
            var h = OpenProcess(ProcessSuspendResume, false, p.Id);
            if (h == IntPtr.Zero) return;   // it has already finished
            try { if (suspend) NtSuspendProcess(h); else NtResumeProcess(h); }
            finally { CloseHandle(h); }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }
}
