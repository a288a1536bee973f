using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mint.Client;
using Squeeze.Core;
using Squeeze.Ui;

namespace Squeeze;

public partial class App : Application
{
    // Squeeze is one window. A second copy hands its files to the first
    // instead of opening another window over the same list of videos.
    private Mutex? _single;
    private MainWindow? _window;

    // Marks the line of an inbox `.list` file that names the preset to run
    // on the videos listed with it.
    private const string PresetLine = "*run-preset:";

    // The App is this window's own name in jump lists and notifications.
    // Without it the running copy belongs to whichever host spawned it.
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    // Set when a theme was named on the command line.
    public static bool ThemeForced { get; private set; }

    /// <summary>
    /// Options that take a value of their own; FilesIn skips the word after each so a preset or
    /// folder name is never queued as a video.
    /// </summary>
    private static readonly string[] Valued = ["--data", "--theme", "--shot", "--preset", "--run-preset", "--lock-export"];

    // The files Windows handed over. --data and its kin take a value of their
    // own, which is skipped rather than mistaken for a video to squeeze.
    private static List<string> FilesIn(string[] args)
    {
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // The skipped value may itself start with "--"; stepping past it here keeps it from
            // being read as an option.
            if (Valued.Contains(args[i])) { i++; continue; }
            // "-ToastActivated" is how Windows starts Squeeze from its notification; it names no video.
            if (!args[i].StartsWith("--", StringComparison.Ordinal) && args[i].Length > 0 && args[i] != "-ToastActivated") files.Add(args[i]);
        }
        return files;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Shutdown is explicit everywhere. A shot run opens and closes windows
        // of its own, and WPF's default, shutting down when the last window
        // closes, could end the process in the middle of it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Unhandled exceptions on the UI thread are logged instead of ending
        // the process.
        DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };

        // The identity is set before anything that might open a window.
        try { SetCurrentProcessExplicitAppUserModelID("Ralsatia.Squeeze"); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }

        string? shot = Arg("--shot");
        if (shot != null) RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        var files = FilesIn(e.Args);
        String? runPreset = Arg("--run-preset");

        // When the data folder is overridden, the names carry a hash of it, so
        // two copies opened against different data never answer each other.
        String qualifier = Paths.Overridden ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Paths.DataDir.ToUpperInvariant())))[..8] : "";
        // Ownership is held for the life of the process and never released, so a later launch sees
        // the mutex taken until this copy exits.
        _single = new Mutex(false, @"Local\Squeeze.Window" + qualifier);
        bool first;
        // An abandoned mutex means the last owner died without releasing it; this copy now owns it
        // and counts as first.
        try { first = _single.WaitOne(0); }
        catch (AbandonedMutexException) { first = true; }

        // Created by every copy, first or not, so the first can wait on it and later ones can
        // signal it under the same name.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Squeeze.Window.Show" + qualifier);
        // A screenshot run is deliberately allowed to start beside the instance
        // already running: it writes its pictures and exits.
        if (!first && shot == null)
        {
            // The files go to the running instance, which is asked to show itself.
            LeaveInInbox(files, runPreset);
            show.Set();
            // Only the handle and the inbox file were touched, so nothing else needs undoing
            // before shutting down.
            Shutdown();
            return;
        }

        // The first instance waits to be shown by later ones and then takes
        // what they left in the inbox.
        if (first)
        {
            // Auto-reset, so each Set from a later launch wakes this loop once. The thread is
            // background, so it never keeps the process alive at exit.
            new Thread(() =>
            {
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(() => { ShowWindow(); TakeInbox(); });
            }) { IsBackground = true }.Start();
        }

        // Temp is cleared before the session opens its database, so nothing about to be used is
        // deleted.
        Paths.ClearTemp();
        Session.Init(new Db());
        Licensing.Reload();
        // Checked on each call rather than captured once, so a licence pasted later takes effect
        // without a restart.
        Session.Allowed = () => Licensing.Full;

        // Read once for start-up; ApplyTheme reloads settings each time so a theme changed in-app
        // is picked up on a system preference change.
        var first_settings = Session.Data.LoadSettings();
        string? theme = Arg("--theme");
        ThemeForced = theme != null;
        void ApplyTheme() => Kit.ApplyTheme(theme ?? Session.Data.LoadSettings().Theme);
        ApplyTheme();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(ApplyTheme);

        if (Licensing.Full)
        {
            Runner.UseEverything = first_settings.UseEverything;

            // --preset starts from one of the user's saved presets. Without it
            // the last choice carries over.
            String? asked = Arg("--preset");
            // A preset name that no longer exists falls back silently to the saved recipe.
            if (asked != null && Session.Data.Preset(asked) is { } preset)
                Session.SetRecipe(Recipe.Load(preset.Recipe), preset.Name, false);
            else
                Session.SetRecipe(Recipe.Load(first_settings.Recipe), first_settings.PresetName, first_settings.PresetEdited);
        }

        _window = new MainWindow();
        MainWindow = _window;
        _window.Closing += (_, args) =>
        {
            // Closing while the queue runs asks first, then stops the
            // conversion in progress: its unfinished file is removed and the
            // videos already finished stay where they are.
            if (!Session.Running) return;
            if (!Dialog.Confirm(_window, "The queue is running",
                    "Closing Squeeze now stops it. The video being worked on is abandoned and its unfinished file removed; videos already finished stay where they are, and no original is harmed.",
                    "Stop and close"))
            {
                args.Cancel = true;
                return;
            }
            // Only reached after confirming, so a cancelled close leaves the queue running.
            Session.Control?.Cancel();
        };
        // Closing the window ends the process.
        _window.Closed += (_, _) => Shutdown();

        // The presets are exported through the trial-ended screen, as its button would, when the
        // window is locked; the log says where they went, or why not.
        if (Arg("--lock-export") is { } exportTo && _window.Locked && _window.Content is TrialEndedScreen screen)
            try { Directory.CreateDirectory(exportTo); Log.Write("Lock export: " + screen.ExportTo(exportTo)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Log.Write("Lock export: could not save there: " + ex.Message); }

        if (shot != null)
        {
            // A shot run shuts down when done and never starts Begin or the licence refresh.
            Screenshots(shot, files);
            return;
        }

        ShowWindow();
        // The window is already showing, so detection and the import run
        // beside it and its items appear as they come.
        _ = Begin(files, runPreset);
        _ = LicenceBackground();

        string? Arg(string name)
        {
            // A name given last with no value after it reads as absent.
            int i = Array.IndexOf(e.Args, name);
            return i < 0 || i + 1 >= e.Args.Length ? null : e.Args[i + 1];
        }
    }

    // Detection, then recovery, then the hand-over, in that order, because a
    // preset name attaches to whatever is handed over.
    private async Task Begin(List<string> files, string? runPreset, bool exitAfter = false, bool pressStart = false)
    {
        // A locked window skips detection and recovery; the files passed on
        // the command line are then not imported either.
        if (Licensing.Full && _window!.Locked == false)
        {
            try
            {
                // Run off the UI thread; the window is already showing and must stay responsive.
                await Task.Run(() => Encoders.Detect(Session.Data, false));
                Session.Replan();
                await Session.Recover();
            }
            catch (Exception ex) { Log.Write("Start-up: " + ex); }
        }

        await Arrived(files, runPreset, exitAfter, pressStart);
    }

    // Files sent to a waiting window: through a second Squeeze, through the
    // inbox, or read at start-up.
    //
    // A preset that cannot be found is said so rather than running as a plain
    // queue.
    private async Task Arrived(List<string> files, string? runPreset, bool exitAfter = false, bool pressStart = false)
    {
        try
        {
            // A locked or unlicensed installation imports nothing and runs
            // nothing, including a preset named on the command line.
            if (_window!.Locked || !Licensing.Full)
            {
                if (files.Count > 0 || runPreset != null)
                    Log.Write($"Ignored {files.Count} file(s){(runPreset != null ? $" and the preset \"{runPreset}\"" : "")}: the trial has ended and there is no licence.");
                return;
            }

            // Files go in before the preset checks, so they stay listed even when a preset is
            // refused below.
            var added = await _window.AddFiles(files);
            // Without the queue page there is nothing to start.
            if (_window.Videos is not { } page) return;

            if (runPreset != null)
            {
                var preset = Session.Data.Preset(runPreset);
                if (preset == null)
                {
                    Session.Say($"There is no preset called \"{runPreset}\" any more. The videos were added to the list.", true);
                    return;
                }
                // Setting the recipe while a queue is running would hand a
                // video still converting a different format to the one it was
                // started with. The videos stay queued and are done with the
                // queue's own settings, which is what its message says.
                if (Session.Running)
                {
                    Session.Say($"The queue is already running; the videos were added to it and will be done with its settings.", false);
                    return;
                }
                // A preset that has blanks to fill in is refused, with what it
                // is waiting for said plainly.
                var recipe = Recipe.Load(preset.Recipe);
                // Set before its blanks are checked, so a refused preset still shows up as the
                // current recipe for filling in.
                Session.SetRecipe(recipe, preset.Name, false);
                if (recipe.Problems() is { Count: > 0 } gaps)
                {
                    Session.Say($"The preset \"{preset.Name}\" has blanks to fill in first. {gaps[0]}", true);
                    return;
                }
                // Started with nothing to work on: say so instead of waiting
                // on the encoders.
                if (added.Count == 0)
                {
                    Session.Say("None of what was sent is a video Squeeze has not already got waiting in the list.", true);
                    return;
                }
            }
            else if (!pressStart)
            {
                return;
            }

            // A preset or a named launch means "convert these, now". Detection
            // may still be running, so it is waited for, up to a minute.
            for (int waited = 0; waited < 600 && !Encoders.Ready; waited++) await Task.Delay(100);

            var conversions = await page.Start(exitAfter);
            if (conversions != null)
                Log.Write($"{(runPreset != null ? $"Preset \"{runPreset}\"" : "Start")} on {conversions.Count} video(s): {Session.Message}");
        }
        catch (Exception ex) { Log.Write($"Handing over videos: {ex}"); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The last recipe is what the next launch starts from.
        try
        {
            // Data is null if start-up failed before Session.Init; an unlicensed run never loaded
            // a recipe, so none is saved.
            if (Session.Data != null && Licensing.Full)
            {
                var s = Session.Data.LoadSettings();
                s.Recipe = Session.Recipe.Save();
                s.PresetName = Session.PresetName;
                s.PresetEdited = Session.PresetEdited;
                Session.Data.SaveSettings(s);
            }
        }
        catch (Exception ex) { Log.Write($"Saving settings: {ex.Message}"); }
        // Cancelled after settings are saved, so a failure here cannot lose the recipe.
        Session.Control?.Cancel();
        KeepAwake.Release();
        base.OnExit(e);
    }

    // Files Squeeze could not take over, left for the running instance.
    private static void LeaveInInbox(List<string> files, string? runPreset)
    {
        if (files.Count == 0) return;
        try
        {
            Directory.CreateDirectory(Paths.InboxDir);
            var dir = Paths.InboxDir;
            // Written under .tmp and then renamed, so TakeInbox, which only reads .list files,
            // never sees a half-written one.
            string tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
            var lines = files.Select(Path.GetFullPath).ToList();
            // The preset line comes first; TakeInbox finds it by its prefix, not by position.
            if (runPreset != null) lines.Insert(0, PresetLine + runPreset);
            File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
            File.Move(tmp, Path.ChangeExtension(tmp, ".list"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Log.Write($"Inbox: {ex.Message}"); }
    }

    // Runs on the UI thread.
    private async void TakeInbox()
    {
        try
        {
            if (!Directory.Exists(Paths.InboxDir)) return;
            // Oldest first, so two quick drops queue in the order they were made.
            foreach (var f in Directory.GetFiles(Paths.InboxDir, "*.list").OrderBy(File.GetCreationTimeUtc))
            {
                var lines = File.ReadAllLines(f).Where(l => l.Length > 0).ToList();
                // Deleted before Arrived runs, so a file that fails to hand over is not taken
                // again on the next signal.
                File.Delete(f);
                var withPreset = lines.FirstOrDefault(l => l.StartsWith(PresetLine, StringComparison.Ordinal));
                var runPreset = withPreset?[PresetLine.Length..];
                await Arrived(lines.Where(l => !l.StartsWith(PresetLine, StringComparison.Ordinal)).ToList(), runPreset);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write($"Inbox: {ex.Message}"); }
    }

    // Refreshes the licence and checks for an update in the background so the
    // UI can show what needs attention without blocking the first window.
    private async Task LicenceBackground()
    {
        try
        {
            var r = await Licensing.Client.RefreshAsync();
            Licensing.Set(r.Status);
            // Say an update is there and how to get it, rather than going and
            // installing it.
            await Task.Delay(TimeSpan.FromSeconds(20));
            var check = await Licensing.Client.CheckForUpdateAsync();
            if (check.Update is { } u)
            {
                Licensing.PendingUpdate = u;
                // An update is still recorded when busy or unlicensed; only the message is held
                // back.
                if (!Session.Busy && Licensing.Full)
                    Session.Say($"Squeeze {u.Version} is available. Go to Licence to install it.", false);
            }
        }
        catch (MintUnreachableException) { /* Licensing already falls back to the cache */ }
        catch (Exception ex) { Log.Write($"Licence check: {ex.Message}"); }
    }

    public static void QuitForUpdate() => Current.Shutdown();

    private void ShowWindow()
    {
        _window!.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    // Opens every page, then an Edit window, a sample and the licences
    // window, captures each with its current content, then stops.
    private async void Screenshots(string folder, List<string> files)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Shown, but not clickable while the pictures are taken.
            _window!.Show();
            ((UIElement)_window.Content).IsHitTestVisible = false;
            await Task.Delay(800);

            // A locked window only gets its trial-ended picture; nothing is
            // handed to it.
            if (_window.Locked)
            {
                if (files.Count > 0)
                    Log.Write($"Ignored {files.Count} file(s): the trial has ended and there is no licence.");
                Capture(_window, Path.Combine(folder, "Trial-ended.png"));
                Shutdown();
                return;
            }
            // Detection first, so the videos are planned against the encoders
            // found.
            await Task.Run(() => Encoders.Detect(Session.Data, false));
            Session.Replan();

            // The files are added, then their thumbnails and plans are waited
            // for.
            await _window.AddFiles(files);
            // At most 200 waits of 150 ms, about 30 s, for thumbnails and unguessed plans; items
            // with problems are not waited on.
            for (int i = 0; i < 200 && (Session.Items.Any(x => !x.HasProblem && x.Thumb == null)
                                        || Session.Items.Any(x => x.Plan?.Problem == null && x.Plan?.Guess == true)); i++)
                await Task.Delay(150);
            await Task.Delay(500);

            // Every page.
            foreach (var key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                await Task.Delay(900);
                Capture(_window, Path.Combine(folder, key + ".png"));
            }

            // An Edit window and a sample, against the first video that
            // imported cleanly.
            _window.Go("Videos");
            if (Session.Items.FirstOrDefault(c => !c.HasProblem) is { } video
                && _window.Videos is { } videos)
            {
                var edit = new EditWindow(_window, video);
                edit.Show();
                await Task.Delay(1800);
                Capture(edit, Path.Combine(folder, "Edit.png"));
                edit.Close();

                var sample = videos.OpenSample(video, true);
                if (sample != null)
                {
                    await sample.Ready;
                    await Task.Delay(1500);
                    Capture(sample, Path.Combine(folder, "Sample.png"));
                    Log.Write($"Shot run: sample of {video.Name} at {sample.SampleAt:0.0} s came out at {Fmt.Rate(sample.SampleBitrate)}; projected {Fmt.Mb(sample.ProjectedBytes)}.");
                    sample.Close();
                }

                // No video attached.
                var licences = new LicencesWindow(_window);
                licences.Show();
                await Task.Delay(500);
                Capture(licences, Path.Combine(folder, "Licences.png"));
                licences.Close();
            }
        }
        catch (Exception ex) { Log.Write($"Screenshots: {ex}"); }
        // Reached on success and after a logged failure alike, so a shot run always ends.
        Shutdown();
    }

    private static void Capture(Window window, string file)
    {
        var shot = (FrameworkElement)window.Content;
        var dpi = VisualTreeHelper.GetDpi(shot);
        // Sized in device pixels: a 1000×600 window at 150% scale gives a 1500×900 image.
        var pic = new RenderTargetBitmap(
            (int)(shot.ActualWidth * dpi.DpiScaleX), (int)(shot.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        pic.Render(shot);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(pic));
        using var stream = File.Create(file);
        png.Save(stream);
    }
}
