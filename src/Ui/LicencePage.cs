/*
 * Builds the licence page: a status card, a panel for entering a key or managing an existing
 * licence, a feature table and an update section, all fed from the shared Licensing state. Render
 * reads Licensing.Status and sets the text, the colours and which panel is visible. It runs when
 * the page is built, each time the page is shown and whenever Licensing.Changed fires. Every
 * button handler goes through Busy, so only one licence or update operation runs at a time and
 * exceptions become a red note. A found update is kept in Licensing.PendingUpdate so that Install
 * and later visits can use it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Mint.Client;

using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>Licence and updates.</summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    private readonly TextBlock _state;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    /// <summary>
    /// _note shows the result of the last action. Shown clears it, and Render keeps whatever text
    /// it holds and only decides whether it is visible.
    /// </summary>
    private readonly TextBlock _note;
    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly Button _buy;
    private readonly Button _check;
    private readonly Button _deactivate;
    private readonly Button _manage;
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck;
    private readonly Button _install;

    /// <summary>One entitlement operation at a time; pressing twice does nothing.</summary>
    private bool _busy;

    /// <summary>
    /// The right margin of 10 spaces the buttons apart when Line places them side by side.
    /// </summary>
    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Lays the given elements out in one horizontal row. Each FrameworkElement is centred
    /// vertically so that the key box and the buttons line up; other UIElements are added
    /// unchanged.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(kid);
        }
        return row;
    }

    public LicencePage()
    {
        _state = Kit.T(string.Empty, 24, bold: true);
        _message = Kit.T(string.Empty, 13.5, wrap: true);
        _detail = Kit.T(string.Empty, 12.5, Kit.Dim, wrap: true);
        _note = Kit.T(string.Empty, 12.5, Kit.Dim, wrap: true);
        // Upper-case casing turns the key into capitals as it is typed, so Activate always sends
        // the key in upper case.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, Margin = new Thickness(0, 0, 10, 0) };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T(string.Empty, 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        // A click and the Return key both call Activate. While one activation is still awaiting,
        // Busy ignores the second call.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // The column widths are relative (2.2 : 0.8 : 0.8). In the colour rule, column 0 uses Fg
        // and column 2, the Licensed column, always uses Good. Column 1 uses Good only for row
        // index 4, the last row, whose value is "Yes"; every other row in that column is Dim.
        var table = new Table(("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
        table.SetRows(new[]
            {
                new[] { "Adding pictures, the grid and the before-and-after preview", "No", "Yes" },
                new[] { "Resize, crop, rotate, convert, compress to a target size", "No", "Yes" },
                new[] { "Metadata, colour profiles and the DPI value", "No", "Yes" },
                new[] { "Presets, the Send to menu entries and the history", "No", "Yes" },
                new[] { "Opening your last output folder and exporting your presets", "Yes", "Yes" },
            },
            (row, col) => col switch { 0 => Kit.Fg, 2 => Kit.Good, _ => row == 4 ? Kit.Good : Kit.Dim },
            "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12, table,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the " +
                      "following 12 months. The version you have keeps working after that. The trial is the full app, " +
                      "and nothing it writes is watermarked. After the trial Squeeze shows only a screen for entering a key; " +
                      "the pictures it made stay yours, and your presets and history are kept for when you decide.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // The install button stays hidden until ShowPendingUpdate finds an update.
        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;
        // Render runs whenever Licensing raises Changed, and it also runs once here so the page is
        // filled before it is first shown.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clearing the note stops a message from an earlier visit from lingering, and Render then
        // hides the empty note. ShowPendingUpdate brings back the update text if
        // Licensing.PendingUpdate still holds one.
        _note.Text = string.Empty;
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Licensed uses Good. Any other state uses Accent if status.CanRun is true, and Watch if
        // it is not.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
                          : status.CanRun ? Kit.Accent : Kit.Watch;
        // Trial and TrialExpired get fixed wording. Every other state shows the status's own
        // Message.
        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything works during the trial, with no watermark on anything Squeeze writes. After it ends, Squeeze stops working until a licence key is entered; your pictures, presets and history are kept.",
            LicenceState.TrialExpired => "The trial has ended. Enter a licence key to carry on.",
            _ => status.Message,
        };
        // The detail line is made from the licence dates and the rejected-file flag, joined with
        // spaces. It is hidden when none of these applies, for example with no licence and no
        // rejected file.
        var lines = new List<string>();
        var licence = status.Licence;
        if (licence is not null)
        {
            lines.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means there is no offline limit and is shown as "indefinitely".
            // A set value is converted to local time before it is formatted.
            lines.Add(licence.OfflineUntil is { } offline
                ? $"Works without reaching the licence server until {offline.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Whether a licence object exists, not the state, decides the panel: without one the key
        // entry is shown, and with one the check, deactivate and manage buttons are shown.
        var owner = licence is not null;
        _keyPanel.Visibility = owner ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is recomputed from the note's current text so that Render never shows an
        // empty note.
        _note.Visibility = _note.Text == string.Empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // The problem flag picks Bad or Good as the colour, and empty text hides the note.
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == string.Empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the URL with its default handler. Any Process
        // returned is disposed at once, and a failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) { Log.Write("Open link: " + error.Message); }
    }

    /// <summary>Runs <paramref name="action"/> one at a time, and says what went wrong instead of crashing.</summary>
    private async Task Busy(Func<Task> action)
    {
        // A plain flag is enough because these handlers start on the UI thread and resume there
        // after await. A second press while an action is awaiting returns at once and is not
        // queued. The finally block resets the flag even after an exception.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception error)
        {
            // The full exception goes to the log, and the user sees only its Message.
            Log.Write("Licence action: " + error);
            Say("Something went wrong: " + error.Message, problem: true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty key, after trimming, gives a red note and makes no server call.
        // Say(string.Empty) then clears any older note before the await.
        if (key == string.Empty) { Say("Enter your licence key first.", problem: true); return; }
        Say(string.Empty);
        var result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) _key.Clear();
        // The returned status is stored whether or not activation succeeded, so a refusal also
        // updates what the page shows. The key box is cleared only on success.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // An outcome not named in this switch adds no note, but its status has already been stored
        // by Set.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.ServerUnavailable:
                Say("The licence server could not be reached, so nothing changed.", problem: true);
                break;
            case CheckOutcome.Refused:
                Say(result.Status.Message, problem: true);
                break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The dialog runs inside Busy, so other licence actions are ignored while it is open. Any
        // answer other than OK returns before the server is contacted.
        var confirm = MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
            "Squeeze", MessageBoxButton.OKCancel);
        if (confirm != MessageBoxResult.OK) return;
        var removed = await Licensing.Client.DeactivateAsync();
        // Reload runs whether or not removal succeeded, and the reloaded Status is then passed to
        // Set, so the page matches what is stored either way.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(removed
            ? "This PC is deactivated. The licence can now be used on another PC."
            : "The licence server could not be reached, so this PC is still activated.", problem: !removed);
    });

    /// <summary>Shows an update that was found and not yet installed, if there is one.</summary>
    private void ShowPendingUpdate()
    {
        var pending = Licensing.PendingUpdate;
        if (pending is null) return;
        // Size is in bytes and is divided by 1,048,576, so 52,428,800 bytes shows as 50.0 MB.
        // TrimEnd applies to the second string, which ends with the notes, so empty notes leave no
        // trailing newline.
        _updateText.Text = $"Version {pending.Version} is available ({pending.Size / 1_048_576.0:0.0} MB). " +
            $"You have {Licensing.Version}.\n{pending.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old update is hidden and forgotten before the check, so a failed check cannot leave
        // a stale update installable. The result leads to one of three outcomes: an update is
        // shown, a newer version is blocked because the update period has ended, or the app is
        // already current.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update is not null)
            {
                ShowPendingUpdate();
                return;
            }
            if (!result.Entitled)
            {
                _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update " +
                    $"period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
                return;
            }
            _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException error) { _updateText.Text = error.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        if (update is null) return;
        try
        {
            // The Progress is created on the UI thread, so its callbacks run there and can set the
            // text. p is a fraction, so 0.437 shows as 44%.
            var progress = new Progress<double>(p => { _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%"; });
            var file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer is started with silent switches, and the app then quits at once
            // through App.QuitForUpdate.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException error) { _updateText.Text = error.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
