/*
 * Handles the licence switches before any window exists. They are checked in order --activate,
 * --licence, --deactivate, so only the first one present runs and its result becomes the exit
 * code. With none of them, the WPF application starts.
 */
using Mint.Client;
using Squeeze.Core;

namespace Squeeze;

/// <summary>
/// Squeeze's entry point. The switches --activate, --licence and --deactivate work on the
/// licence and exit without opening a window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Paths.Init(args);

        var activate = Array.IndexOf(args, "--activate");
        // --activate needs the key as the next argument; if it is the last argument, the other
        // switches are tried instead.
        if (activate >= 0 && activate + 1 < args.Length)
        {
            var r = Licensing.Client.ActivateAsync(args[activate + 1]).GetAwaiter().GetResult();
            Log.Write($"Activate: {(r.Success ? "ok" : r.Error)} - {r.Message}");
            return r.Success ? 0 : 1;
        }

        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | may run: {s.CanRun} | {s.Message}");
            // Returns exit code 2 when the licence may not run, so callers can tell it apart from
            // the 1 returned when activation or deactivation fails.
            return s.CanRun ? 0 : 2;
        }

        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
