using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Mint.Client;
using Squeeze.Core;
using Squeeze.Ui;
using HA = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using TextAlignment = System.Windows.TextAlignment;

namespace Squeeze;

/// <summary>
/// Shown in place of Squeeze when the trial is over and there is no licence, or when the
/// licence is no longer valid. Nothing Squeeze has ever made is taken away - the files on
/// disk are still there.
///
/// Two things work without a licence, and the screen says so: the folder of the last result
/// and an export of the presets, which are a small file the user can move to another machine
/// or keep as a backup.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    private readonly TextBlock _title, _message, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _folder, _export;
    private bool _busy;

    public TrialEndedScreen()
    {
        Background = Kit.Bg;

        _title = Kit.T("", 24, null, true, true);
        _message = Kit.T("", 14, Kit.Dim, false, true);

        _note = Kit.T("", 13, Kit.Bad, false, true);
        _title.TextAlignment = _message.TextAlignment = _note.TextAlignment = TextAlignment.Center;
        _note.Visibility = Visibility.Collapsed;

        // CharacterCasing.Upper only changes what is typed into the box; Activate still trims the
        // text before sending it.
        _key = new TextBox { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
        _activate = new Button { Content = "Enter licence key", Margin = new Thickness(10, 0, 0, 0) };
        _buy = Kit.Ghost("Buy a licence");
        _buy.Margin = new Thickness(10, 0, 0, 0);
        _buy.FontSize = 13;
        _check = Kit.Ghost("Check my licence again");
        _check.HorizontalAlignment = HA.Center;

        _folder = Kit.Ghost("Open my last output folder");
        _export = Kit.Ghost("Export my presets");

        // Enter in the box and the button both go through Activate, and Busy turns a second call
        // away while the first is still running.
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the store address in the default browser. A
            // failure is written to the log and nothing is shown on screen.
            try { Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Write("Open store: " + ex.Message); }
        };
        _check.Click += async (_, _) => await Check();
        _folder.Click += (_, _) =>
        {
            // LastFolder is looked up again at click time, since the folder can vanish after
            // Render enabled the button.
            var folder = LastFolder();
            if (folder is not null) Kit.OpenPath(folder);
            else Say("The folder of your last result is no longer there.");
        };
        _export.Click += (_, _) => Export();

        var logo = MainWindow.Logo(56);
        logo.HorizontalAlignment = HA.Center;

        var entry = Kit.Inline(0, _key, _activate, _buy);
        entry.HorizontalAlignment = HA.Center;

        var help = Kit.T(
            "The videos Squeeze has made are ordinary files that play anywhere, and they stay yours. "
            + "Your presets and your history are kept, and are there again as soon as a key is entered. "
            + "Until then these two things still work:",
            12.5, Kit.Faint, false, true);
        help.TextAlignment = TextAlignment.Center;

        var actions = Kit.Inline(10, _folder, _export);
        actions.HorizontalAlignment = HA.Center;

        var card = Kit.Card(Kit.Stack(16, logo, _title, _message, entry, _note, _check, help, actions), 36);
        card.MaxWidth = 780;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(30);
        Children.Add(card);
    }

    /// <summary>
    /// The latest folder Squeeze wrote to - the one in the settings first, when it still
    /// exists, and otherwise the one the history knows of.
    /// </summary>
    public static string? LastFolder()
    {
        // An empty setting counts as unset. A setting whose folder is gone falls back to the
        // history's folder, which may itself be null.
        var configured = Core.Session.Data.LoadSettings().LastOutputFolder;
        return configured.Length > 0 && Directory.Exists(configured)
            ? configured
            : Core.Session.Data.LastOutputFolder();
    }

    public void Render()
    {
        // Render reads the status once and uses that one value for the title, the message and the
        // check button.
        var status = Licensing.Status;
        var expired = status.State == LicenceState.TrialExpired;

        _title.Text = expired
            ? "Your free trial has ended"
            : Licensing.ShortLabel(status);
        // {14} is a constant inside the interpolated string, so the message always says 14 days.
        _message.Text = expired
            ? $"The {14}-day trial of Squeeze is over. Enter a licence key to carry on, or buy one from the store."
            : status.Message;

        // Checking again is offered only when a licence exists or the state is Invalid, because
        // otherwise the server has nothing to refresh.
        _check.Visibility = status.Licence is not null || status.State == LicenceState.Invalid
            ? Visibility.Visible : Visibility.Collapsed;

        _folder.IsEnabled = LastFolder() is not null;
        // LastFolder is called a second time here, so the tooltip can differ from the enabled
        // state if the folder changes in between.
        _folder.ToolTip = _folder.IsEnabled
            ? LastFolder()
            : "Nothing has been written yet, or its folder is no longer there.";
        // Without this a disabled button shows no tooltip, and the reason it is disabled would
        // never be seen.
        ToolTipService.SetShowOnDisabled(_folder, true);
    }

    private void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        // An empty text hides the note, which is how an earlier message is cleared.
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Busy(Func<Task> action)
    {
        // Any second action started while one is still running is dropped, not queued. An
        // exception is written to the log and shown, and the flag is always reset.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        if (key.Length == 0) { Say("Type or paste the licence key from your purchase email first."); return; }

        // The earlier note is cleared before waiting on the server, so a stale error does not stay
        // up during the call.
        Say("");
        var r = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success. Either way the returned status is applied, so a
        // failed attempt can change the licence state too.
        if (r.Success) _key.Clear(); else Say(r.Message);
        Licensing.Set(r.Status);
    });

    /// <summary>
    /// Asks the licence server again for this machine, so a changed licence is picked up
    /// without waiting for the next regular check.
    /// </summary>
    private Task Check() => Busy(async () =>
    {
        var r = await Licensing.Client.RefreshAsync(true);
        // An unreachable server is reported, but its status is still passed to Licensing.Set.
        if (r.Outcome == CheckOutcome.ServerUnavailable) Say("The licence server could not be reached, so nothing changed.");
        Licensing.Set(r.Status);
    });

    private void Export()
    {
        var dialog = new OpenFolderDialog { Title = "Folder to save your presets in" };
        // A cancelled dialog returns without any message.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        // Only IO and access errors are caught and shown; anything else leaves this handler.
        try { Say(ExportTo(dialog.FolderName), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("Could not save there: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes all presets to a dated preset file in the given folder, so a backup made here
    /// can be imported anywhere else Squeeze runs.
    /// </summary>
    public string ExportTo(string folder)
    {
        // Stamping the name to the minute keeps earlier exports from being overwritten. Two
        // exports in the same minute go to the same file.
        var file = Path.Combine(folder, $"Squeeze presets {DateTime.Now:yyyy-MM-dd HHmm}.squeezepreset");
        var n = PresetFiles.Export(Core.Session.Data.Presets(), file);
        return $"Saved {Fmt.Count(n, "preset", "presets")} to {file}.";
    }
}
