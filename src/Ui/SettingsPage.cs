/*
 * Builds the Settings page once, in its constructor: theme choice, queue options, the Send to
 * entry, encoder test results, the data location and about text. Every option writes straight
 * through Change, which reloads the stored settings, applies one edit and saves them, so the page
 * holds no copy of its own. The Send to and encoder sections are filled by ShowSendTo and
 * ShowEncoders. These run each time the page is shown and after their buttons act. ShowEncoders
 * also runs whenever Encoders.Changed fires, routed through Session.Post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Squeeze.Core;

namespace Squeeze.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// These four text blocks start empty and get their text from ShowSendTo and ShowEncoders.
    /// </summary>
    readonly TextBlock _sendTo = Kit.T("", 13, Kit.Dim, wrap: true)!;
    readonly TextBlock _pinned = Kit.T("", 12.5, Kit.Faint, wrap: true)!;
    readonly TextBlock _remote = Kit.T("", 12.5, Kit.Watch, wrap: true)!;
    readonly TextBlock _adapters = Kit.T("", 12.5, Kit.Dim, wrap: true)!;
    readonly Button _sendToButton = Kit.Ghost("");
    readonly Button _test = Kit.Ghost("Test the encoders again");
    /// <summary>
    /// The numbers are relative column widths for the two-column tables.
    /// </summary>
    readonly Table _encoders = new(("Format", 0.8), ("Encoders that work on this PC", 4.0));
    readonly Table _failed = new(("Tried and not offered", 1.6), ("Why", 4.0));

    public SettingsPage()
    {
        var settings = Session.Data.LoadSettings();

        // Maps the stored theme to a pill index; "system" or any unknown value becomes 0, "Same as
        // Windows".
        var theme = (settings.Theme) switch { "light" => 1, "dark" => 2, _ => 0 };
        var themes = Kit.Pills(new[] { ("Same as Windows", 0), ("Light", 1), ("Dark", 2) }, theme, v =>
        {
            // The inverse mapping, so choosing 0 stores "system" rather than an unrecognised
            // value.
            Change(s => s.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" });
            // When App.ThemeForced is set, the choice is saved but not applied now. Otherwise the
            // theme is re-read from the just-saved settings.
            if (!App.ThemeForced) Kit.ApplyTheme(Session.Data.LoadSettings().Theme);
        });

        _sendToButton.HorizontalAlignment = HorizontalAlignment.Left;
        _sendToButton.Click += (_, _) =>
        {
            try
            {
                // Toggles from whatever state exists at click time. A failure is logged and
                // reported, and ShowSendTo still runs afterwards, so the label and button match
                // the real state either way.
                if (SendTo.OpenExists) SendTo.RemoveOpen();
                else SendTo.CreateOpen();
            }
            catch (Exception ex)
            {
                Log.Write("Send to: " + ex);
                Session.Say("The Send to entry could not be changed: " + ex.Message, true);
            }
            ShowSendTo();
        };

        var everything = Kit.Check("Use everything: let the encoder take all the processor it can", settings.UseEverything);
        everything.Click += (_, _) =>
        {
            // Saved for later runs and also copied to Runner.UseEverything.
            Change(s => s.UseEverything = everything.IsChecked == true);
            Runner.UseEverything = everything.IsChecked == true;
        };
        var sound = Kit.Check("Play a sound when the queue is finished", settings.SoundWhenDone);
        sound.Click += (_, _) => Change(s => s.SoundWhenDone = sound.IsChecked == true);
        var toast = Kit.Check("Show a Windows notification when the queue is finished", settings.ToastWhenDone);
        toast.Click += (_, _) => Change(s => s.ToastWhenDone = toast.IsChecked == true);
        var subfolders = Kit.Check("When a folder is added, look in its subfolders too", settings.IncludeSubfolders);
        subfolders.Click += (_, _) => Change(s => s.IncludeSubfolders = subfolders.IsChecked == true);

        _test.HorizontalAlignment = HorizontalAlignment.Left;
        _test.Click += async (_, _) =>
        {
            // Does nothing unless the session allows it and no queue is running. The button is
            // disabled during the test so a second forced Detect cannot start from it.
            if (!Session.Allowed() || Session.Running) return;
            _test.IsEnabled = false;
            _test.Content = "Testing…";
            // A failed test is only logged. The button is restored either way, and ShowEncoders
            // then shows whatever state Detect left behind.
            try { await Encoders.Detect(Session.Data, force: true); }
            catch (Exception ex) { Log.Write("Encoder test: " + ex); }
            _test.Content = "Test the encoders again";
            _test.IsEnabled = true;
            ShowEncoders();
        };

        var openData = Kit.Ghost("Open the data folder");
        openData.HorizontalAlignment = HorizontalAlignment.Left;
        openData.Click += (_, _) => Kit.OpenPath(Paths.DataDir);
        var licences = Kit.Ghost("Open-source licences");
        licences.HorizontalAlignment = HorizontalAlignment.Left;
        licences.Click += (_, _) => new LicencesWindow(Window.GetWindow(this)).ShowDialog();

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", themes),
            Kit.Titled("While the queue runs", Kit.Stack(6,
                Kit.T("Squeeze asks Windows to keep the PC awake while it is encoding, and stops asking the moment the queue ends or is paused. The encoder normally runs at a lower priority, so the PC stays pleasant to use.", 13, Kit.Dim, wrap: true),
                everything, sound, toast)),
            Kit.Titled("Adding videos", Kit.Stack(10, subfolders)),
            Kit.Titled("Explorer's Send to menu", Kit.Stack(10, _sendTo, _sendToButton, _pinned)),
            Kit.Titled("Encoders on this PC", Kit.Stack(10,
                Kit.T("H.264 and HEVC are encoded by Windows itself or by the graphics card; AV1 and VP9 by encoders that come with Squeeze, or by the graphics card where it can. Every one of them is tried with a short test encode, and only those that produce a video are offered.", 13, Kit.Dim, wrap: true),
                _encoders, _remote, _failed, _adapters, _test)),
            Kit.Titled("Your data", Kit.Stack(10,
                Kit.T("Presets and history are kept in " + Paths.DbFile + ". Your videos never leave this PC: Squeeze makes no network calls except to check its licence and look for updates.", 13, Kit.Dim, wrap: true),
                openData)),
            Kit.Titled("About", Kit.Stack(10,
                Kit.T("Squeeze " + Licensing.Version + ". Makes videos smaller: under a size you name, or at a quality you choose, with a sample to judge before the full run. Originals are left untouched unless you ask otherwise.", 13, Kit.Dim, wrap: true),
                Kit.T("Video is read, filtered and packaged by FFmpeg (LGPL), which is installed beside Squeeze as separate programs.", 12.5, Kit.Faint, wrap: true),
                licences)));

        // Subscribed once per page instance. The refresh goes through Session.Post rather than
        // calling ShowEncoders directly.
        Encoders.Changed += () => Session.Post(ShowEncoders);
    }

    public override void Shown()
    {
        ShowSendTo();
        ShowEncoders();
    }

    void ShowEncoders()
    {
        // Before results exist, the table is emptied and its placeholder says whether a test is
        // under way or none has run.
        if (!Encoders.Ready)
        {
            _encoders.SetRows(Array.Empty<string[]>(), null,
                Encoders.Testing ? "Trying the encoders…" : "Not tried yet.");
            return;
        }

        var summary = Encoders.Summary();
        // Rows are built in summary order, so the row index picks the matching entry. Column 0
        // uses the normal colour, and the value column is good when that entry is Ok and watch
        // when it is not.
        _encoders.SetRows(summary.Select(r => new[] { r.Label, r.Value }).ToList(),
            (row, col) => col == 0 ? Kit.Fg : summary[row].Ok ? Kit.Good : Kit.Watch,
            "Nothing to show yet.");

        // Lists every known encoder whose test did not pass, with its codec name, label and
        // recorded error; when there are none, the table shows its all-working message.
        var failed = Encoders.All.Where(e => !Encoders.Works(e)).ToList();
        _failed.SetRows(failed.Select(e => new[]
            { Recipe.CodecName(e.Codec) + ": " + e.Label, Encoders.State(e).Error }).ToList(),
            (_, col) => col == 0 ? Kit.Dim : Kit.Faint, "Every encoder that was tried works.");

        _remote.Text = Encoders.TestedRemotely
            ? "This test ran inside a Remote Desktop session. Windows can hide or disable the graphics card's encoder there, so a card that would work at the PC itself may be missing above. Squeeze tests again by itself the next time it is started at the PC."
            : "";
        _remote.Visibility = _remote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var adapters = Encoders.Adapters();
        // Empty when no adapters are reported. Two spaces are added before the sound sentence only
        // when adapter text is present. With no adapters and both AAC and Opus working, the text
        // is just "AAC sound by Windows' own encoder; Opus by the encoder that comes with
        // Squeeze."
        _adapters.Text = adapters.Count > 0 ? "Graphics: " + string.Join("; ", adapters) + "." : "";

        var sound = (Encoders.AacWorks ? "AAC sound by Windows' own encoder" : "Windows' AAC encoder is missing here (an \"N\" edition of Windows without the Media Feature Pack?), so re-encoded sound is Opus")
                  + (Encoders.OpusWorks ? "; Opus by the encoder that comes with Squeeze." : ".");
        _adapters.Text += (_adapters.Text.Length > 0 ? "  " : "") + sound;
    }

    void ShowSendTo()
    {
        var open = SendTo.OpenExists;
        _sendTo.Text = open
            ? "\"Compress with Squeeze\" is in the Send to menu: select videos or folders in Explorer, right-click, choose Send to, then Compress with Squeeze."
            : "Add \"Compress with Squeeze\" to the menu you get from right-click, Send to, in Explorer. It is a shortcut for you alone and needs no administrator.";
        _sendToButton.Content = open ? "Remove it from the Send to menu" : "Add it to the Send to menu";

        // Only pinned presets are named, in the order Presets() returns them.
        var pinned = Session.Data.Presets().Where(p => p.Pinned).Select(p => p.Name).ToList();
        _pinned.Text = pinned.Count == 0
            ? "A preset can have an entry of its own there, which starts compressing the selected videos with it at once: pin it on the Presets page."
            : "Presets with an entry of their own there: " + string.Join(", ", pinned) + ". Pin and unpin them on the Presets page.";
    }

    /// <summary>
    /// Load, edit, save: each call starts from the stored settings, so successive changes from
    /// different controls build on each other. It is static and needs no page instance.
    /// </summary>
    internal static void Change(Action<Core.Settings> change)
    {
        var settings = Session.Data.LoadSettings();
        change(settings);
        Session.Data.SaveSettings(settings);
    }
}
