/*
 * A WPF panel that edits one Recipe. That recipe is either the session's shared one or the
 * selected item's own copy, and the R property chooses between them again on every read and write.
 * The constructor builds every control once. The Pills, Combo and Bind helpers each add a loader
 * delegate, and Load runs these loaders to copy the recipe's values back into the controls. While
 * _loading is set, control events do not write back. Every edit goes through Changed, which tidies
 * the recipe, notifies Session, and then either reloads everything or only refreshes the problem
 * line and the preset selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>
/// The right side of the Videos list: what should be done with the selected video. The
/// same controls drive the shared settings everywhere, or, once "Just this video" is
/// chosen, that video alone.
/// </summary>
public sealed class RecipePanel : UserControl
{
    // Each bound control adds one loader here as it is made; Load() runs them all.
    private readonly List<Action> _loaders = new();
    /// <summary>
    /// Set while Load or ShowPresetName write into the controls. Every handler checks it and
    /// returns, so those programmatic updates are never taken as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The selected item, or null. Select keeps an item only when it has no problem, and null means
    /// edits go to the shared recipe.
    /// </summary>
    private Item? _item;

    private readonly TextBlock _scopeNote;

    /// <summary>
    /// Resolved on every access rather than captured, so after a scope switch or a preset load
    /// every handler writes to the recipe now in force. It is Session.Recipe when there is no item
    /// or the item has no Own.
    /// </summary>
    private Recipe R { get => _item?.Own ?? Session.Recipe; }

    // ---- the controls ------------------------------------------------------------------

    private readonly StackPanel _scope;
    private readonly ComboBox _presets;
    private readonly StackPanel _sizeBody, _qualityBody, _percentBody;
    private readonly StackPanel _advanced;
    private readonly WrapPanel _sizes;
    private readonly TextBox _customMb;
    private readonly TextBlock _qualityNote, _percentLabel;
    private readonly Slider _percent;
    private readonly Button _advancedToggle;
    private readonly TextBlock _encoderNote, _formatNote;
    private readonly TextBox _customW, _customH, _suffix, _folder;
    private readonly StackPanel _customRes, _audioRate;
    private readonly StackPanel _besideBody, _folderBody, _replaceBody;
    private readonly TextBlock _problem;

    /// <summary>
    /// Creates the controls, wires each one to R through the helpers, lays them out, subscribes to
    /// session and encoder events, and ends with one Load so the controls show the current recipe.
    /// </summary>
    public RecipePanel()
    {
        _scopeNote = Kit.T("", 12, Kit.Faint, italic: true);
        _presets = new ComboBox { MinWidth = 150 };

        _sizeBody = new StackPanel();
        _qualityBody = new StackPanel();
        _percentBody = new StackPanel();
        _advanced = new StackPanel();
        _sizes = new WrapPanel();
        _customMb = Kit.Input(70, "Any size, in megabytes");
        _qualityNote = Kit.T("", 12, Kit.Faint, italic: true);
        _percentLabel = Kit.T("", 13, null, true);
        // Snapping to ticks of 5 between 10 and 90 means any percentage set by moving the slider
        // is one of 10, 15 … 90.
        _percent = new Slider { Minimum = 10, Maximum = 90, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 220 };
        _advancedToggle = Kit.Ghost("");
        _encoderNote = Kit.T("", 12, Kit.Faint, italic: true);
        _formatNote = Kit.T("", 12, Kit.Watch, italic: true);
        _customW = Kit.Input(62);
        _customH = Kit.Input(62);
        _suffix = Kit.Input(120);
        _folder = Kit.Input();
        _besideBody = new StackPanel();
        _folderBody = new StackPanel();
        _replaceBody = new StackPanel();
        _problem = Kit.T("", 12.5, Kit.Watch, italic: true);

        // ---- scope -------------------------------------------------------------------
        _scope = Pills([("All videos", 0), ("Just this video", 1)],
            () => _item?.Own != null ? 1 : 0, v =>
            {
                // With no item, Load disables these pills, and this return ignores them as well.
                if (_item == null) return;
                // Choosing "Just this video" copies the shared recipe only when the item has no
                // own settings yet, so picking it again keeps earlier edits. Choosing 0 drops the
                // own settings and the item falls back to the shared ones.
                if (v == 1 && _item.Own == null) _item.Own = Session.Recipe.Clone();
                else if (v == 0) _item.Own = null;
                Session.Replan(_item);
                // R now points at a different recipe, so every control has to re-read it.
                Load();
            });

        // ---- presets -------------------------------------------------------------------
        _presets.SelectionChanged += (_, _) =>
        {
            // Load refills this combo and ShowPresetName reselects it, both under _loading. This
            // return keeps those from applying a preset, and a cleared selection is ignored too.
            if (_loading || _presets.SelectedItem is not string name) return;
            var p = Session.Data.Preset(name);
            if (p == null) return;
            var loaded = Recipe.Load(p.Recipe);
            // With own settings, the preset replaces only this video's recipe. Otherwise it
            // becomes the shared recipe, recorded under the preset's name.
            if (_item?.Own != null) { _item.Own = loaded; Session.Replan(_item); }
            else Session.SetRecipe(loaded, p.Name);
            Load();
        };

        // ---- size ----------------------------------------------------------------------
        var save = Kit.Ghost("Save as preset…");
        save.Click += (_, _) => SavePreset();

        // The pill values are compared with the enum cast to int, so their order has to follow
        // GoalKind's numbering. The combos below rely on the same rule, with the option index
        // equal to the enum value.
        var goal = Pills([("Target size", 0), ("Quality", 1), ("Percentage", 2)],
            () => (int)R.Goal, v => { R.Goal = (GoalKind)v; Changed(); ShowBodies(); });

        // A typed size is committed on losing focus or on Enter.
        _customMb.LostFocus += (_, _) => TakeCustomMb();
        _customMb.KeyDown += (_, e) => { if (e.Key == Key.Enter) TakeCustomMb(); };

        var sizesList = Kit.Ghost("Edit the list…");
        sizesList.Click += (_, _) => EditSizes();
        _sizeBody.Children.Add(_sizes);
        _sizeBody.Children.Add(Kit.Inline(8, Kit.T("or under", 13, Kit.Dim),
            _customMb, Kit.T("MB", 13, Kit.Dim), sizesList));
        ((FrameworkElement)_sizeBody.Children[1]).Margin = new Thickness(0, 8, 0, 0);
        _sizeBody.Children.Add(Note("Squeeze works out the bitrate from each video's length so the result lands just under the limit, and makes the picture smaller when the bitrate would otherwise be too thin, telling you when it does."));

        _qualityBody.Children.Add(Pills([("Visually identical", 0), ("High", 1), ("Balanced", 2), ("Small", 3)],
            () => (int)R.Quality, v => { R.Quality = (QualityLevel)v; Changed(); ShowQualityNote(); }));
        _qualityNote.Margin = new Thickness(0, 8, 0, 0);
        _qualityBody.Children.Add(_qualityNote);

        // The label is updated before the _loading check, so a value set by Load also refreshes
        // it. Only moves made by the user write R.Percent.
        _percent.ValueChanged += (_, _) =>
        {
            _percentLabel.Text = PercentText((int)_percent.Value);
            if (_loading) return;
            R.Percent = (int)_percent.Value;
            Changed();
        };
        _percentBody.Children.Add(Kit.Inline(12, _percent, _percentLabel));

        // ---- advanced --------------------------------------------------------------------
        _advancedToggle.HorizontalAlignment = HorizontalAlignment.Left;
        // The open or closed state of the advanced section is stored in the settings, not the
        // recipe, so it does not change with the scope or the preset.
        _advancedToggle.Click += (_, _) =>
        {
            var s = Session.Data.LoadSettings();
            s.AdvancedOpen = !s.AdvancedOpen;
            Session.Data.SaveSettings(s);
            ShowAdvanced(s.AdvancedOpen);
        };

        // Picking VP9 forces WebM. Codec and container pass reload=true because the format note
        // and the container combo, which ShowEncoder and the loaders refresh, depend on both.
        var codec = Combo(["H.264 (plays everywhere)", "HEVC (smaller, newer devices)", "AV1 (smallest, newest devices)", "VP9 (for WebM)"],
            () => (int)R.Codec, v => { R.Codec = (Codec)v; if (R.Codec == Codec.Vp9) R.Container = ContainerKind.Webm; Changed(true); });
        var container = Combo(["MP4", "MKV", "WebM"],
            () => (int)R.Container, v => { R.Container = (ContainerKind)v; Changed(true); });
        // "Custom…" is index 6. ShowBodies shows the width and height boxes only for
        // ResKind.Custom.
        var resolution = Combo(["Keep", "2160p (4K)", "1440p", "1080p", "720p", "480p", "Custom…"],
            () => (int)R.Resolution, v => { R.Resolution = (ResKind)v; Changed(); ShowBodies(); });
        _customW.LostFocus += (_, _) => TakeCustomSize();
        _customH.LostFocus += (_, _) => TakeCustomSize();
        _customRes = Kit.Inline(6, Kit.T("fit inside", 12.5, Kit.Dim), _customW,
            Kit.T("×", 13, Kit.Dim), _customH);
        var fps = Combo(["Keep", "60 fps", "30 fps", "24 fps"],
            () => (int)R.Fps, v => { R.Fps = (FpsKind)v; Changed(); });
        // The encoder note depends on Hardware, so it is refreshed right after the change.
        var engine = Combo(["Automatic", "Graphics card", "Software"],
            () => (int)R.Hardware, v => { R.Hardware = (HardwareKind)v; Changed(); ShowEncoder(); });
        var speed = Combo(["Fastest", "Balanced", "Most efficient"],
            () => (int)R.Speed, v => { R.Speed = (SpeedKind)v; Changed(); });
        var audio = Combo(["Keep as it is", "Re-encode", "Mono", "Remove"],
            () => (int)R.Audio, v => { R.Audio = (AudioKind)v; Changed(); ShowBodies(); });
        var rates = new[] { 96, 128, 160, 192 };
        // Shows the listed rate nearest to R.AudioKbps. For 150, the distances are 54, 22, 10 and
        // 42, so 160 (index 2) is shown. For a tie such as 112, the first in the list wins, giving
        // 96.
        var rate = Combo(rates.Select(r => r + " kbps").ToArray(),
            () => Math.Max(0, Array.IndexOf(rates, rates.OrderBy(r => Math.Abs(r - R.AudioKbps)).First())),
            v => { R.AudioKbps = rates[v]; Changed(); }, 100);
        _audioRate = Kit.Inline(6, rate);
        var tracks = Combo(["Every sound track", "The first track only"],
            () => (int)R.Tracks, v => { R.Tracks = (TracksKind)v; Changed(); });
        var subs = Kit.Check("Keep subtitles where the format allows", false);
        // Click is used rather than Checked, so the loader setting IsChecked does not write back.
        Bind(subs, () => R.Subtitles, v => { R.Subtitles = v; Changed(); });
        var details = Combo(["Keep everything", "Remove location", "Remove all but the date"],
            () => (int)R.Metadata, v => { R.Metadata = (MetaKind)v; Changed(); });
        var hdr = Combo(["Keep HDR when possible", "Always convert to standard"],
            () => (int)R.Hdr, v => { R.Hdr = (HdrChoice)v; Changed(); });

        _advanced.Children.Add(Kit.Stack(9,
            Row("Format", codec), _formatNote,
            Row("File type", container),
            Row("Resolution", Kit.Inline(8, resolution, _customRes)),
            Row("Frame rate", fps),
            Row("Encoder", engine),
            _encoderNote,
            Row("Speed", speed),
            Row("Sound", Kit.Inline(8, audio, _audioRate)),
            Row("", tracks), Row("", subs),
            Row("Details", details),
            Row("HDR", hdr),
            Note("Nothing is ever enlarged: a video smaller than the resolution or frame rate chosen here keeps its own. The recording date is always kept.")));

        // ---- where the result goes -------------------------------------------------------
        var output = Pills([("Beside the original", 0), ("In a folder", 1), ("Replace originals", 2)],
            () => (int)R.Output, v => { R.Output = (OutputKind)v; Changed(); ShowBodies(); });

        _suffix.LostFocus += (_, _) =>
        {
            // The raw text is compared but the trimmed text is stored, so "_small " becomes
            // "_small", and Load then rewrites the box with the stored value.
            if (!_loading && _suffix.Text != R.Suffix) { R.Suffix = _suffix.Text.Trim(); Changed(); Load(); }
        };
        _besideBody.Children.Add(Kit.Inline(8, Kit.T("Name ends with", 13, Kit.Dim), _suffix));

        var pick = Kit.Ghost("Choose…");
        pick.Click += (_, _) =>
        {
            var r = Kit.AskFolders("Folder for the results");
            // Only the first chosen folder is used, and a cancelled or empty choice changes
            // nothing. Load puts the new path in the text box.
            if (r is { Length: > 0 }) { R.Folder = r[0]; Changed(); Load(); }
        };
        _folder.LostFocus += (_, _) =>
        {
            // Typed folders are trimmed before both the comparison and the assignment.
            if (!_loading && _folder.Text.Trim() != R.Folder) { R.Folder = _folder.Text.Trim(); Changed(); }
        };
        var folderRow = new DockPanel();
        DockPanel.SetDock(pick, Dock.Right);
        pick.Margin = new Thickness(8, 0, 0, 0);
        folderRow.Children.Add(pick);
        folderRow.Children.Add(_folder);
        _folderBody.Children.Add(folderRow);

        _replaceBody.Children.Add(Kit.T(
            "Each original goes to the Recycle Bin, and only after its replacement has " +
            "been opened again, found to be the right length and decoded from start to " +
            "end without an error. A result that is no smaller leaves its original alone.",
            12, Kit.Watch, italic: true));

        var exists = Combo(new[] { "Ask me", "Add a number to the name", "Skip that video", "Replace it (old one to the Recycle Bin)" },
            () => (int)R.Exists, v => { R.Exists = (ExistsKind)v; Changed(); }, 250);

        var presetRow = new DockPanel();
        DockPanel.SetDock(save, Dock.Right);
        save.Margin = new Thickness(8, 0, 0, 0);
        presetRow.Children.Add(save);
        presetRow.Children.Add(_presets);

        _problem.Visibility = Visibility.Collapsed;

        var inner = Kit.Stack(14,
            Kit.Stack(6, Kit.Caption("These settings are for"), _scope, _scopeNote),
            Kit.Stack(6, Kit.Caption("Preset"), presetRow),
            Kit.Stack(8, Kit.Caption("How small"), goal,
                _sizeBody, _qualityBody, _percentBody),
            Kit.Stack(8, _advancedToggle, _advanced),
            Kit.Stack(8, Kit.Caption("Where the result goes"), output,
                _besideBody, _folderBody, _replaceBody,
                Row("If the name is taken", exists, 130)),
            _problem);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(16, 14, 12, 16), Child = inner },
        };

        // Any RecipeChanged raised while Changed is notifying Session is ignored, so the panel
        // does not reload under the control being edited. Changes from elsewhere still reload it.
        Session.RecipeChanged += () => { if (!_changing) Load(); };
        // Encoder results change the encoder and format notes, so the whole panel is reloaded
        // through Session.Post.
        Encoders.Changed += () => Session.Post(Load);
        // The stored advanced state is applied before the first Load.
        ShowAdvanced(Session.Data.LoadSettings().AdvancedOpen);
        Load();
    }

    // ---- helpers ---------------------------------------------------------------------------

    private static TextBlock Note(string text)
    {
        var t = Kit.T(text, 12, Kit.Faint, italic: true);
        t.Margin = new Thickness(0, 8, 0, 0);
        return t;
    }

    /// <summary>
    /// 50 gets its own wording, and any other value reads, for example, "about 30% of the size".
    /// </summary>
    private static string PercentText(int p) => p == 50 ? "about half the size" : "about " + p + "% of the size";

    /// <summary>
    /// A two-column row with a fixed label width, 84 by default. An empty label keeps the control
    /// lined up with the labelled rows.
    /// </summary>
    private static Grid Row(string label, UIElement control, double labelWidth = 84)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var t = Kit.T(label, 13, Kit.Dim);
        t.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(t);
        if (control is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>Pill buttons bound to a property, refreshed when the values change.</summary>
    private StackPanel Pills((string Label, int Value)[] opts, Func<int> get, Action<int> set)
    {
        // The initial choice comes from get() at build time. Clicks made while loading are
        // ignored.
        var sp = Kit.Pills(opts, get(), v => { if (!_loading) set(v); });
        _loaders.Add(delegate
        {
            int now = get();
            // Checks the button whose Tag equals the current value, which unchecks the others.
            foreach (RadioButton b in sp.Children) b.IsChecked = ((int)b.Tag == now);
        });
        return sp;
    }

    private ComboBox Combo(string[] options, Func<int> get, Action<int> set, double width = 190)
    {
        var box = Kit.Choice(options, get(), v => { if (!_loading) set(v); }, width);
        // The clamp turns an out-of-range value into the nearest option; for example, 5 with four
        // options selects index 3.
        _loaders.Add(delegate { box.SelectedIndex = Math.Clamp(get(), 0, options.Length - 1); });
        return box;
    }

    private void Bind(CheckBox box, Func<bool> get, Action<bool> set)
    {
        box.Click += (_, _) => { if (!_loading) set(box.IsChecked == true); };
        _loaders.Add(delegate { box.IsChecked = get(); });
    }

    private bool _changing;

    /// <summary>
    /// Tidy runs first, so Session and the problem line see the normalized recipe. reload=true
    /// re-reads every control. Otherwise only the problem text and the preset selection are
    /// refreshed, and ShowPresetName clears the preset once the recipe no longer matches it.
    /// </summary>
    private void Changed(bool reload = false)
    {
        R.Tidy();
        _changing = true;
        try
        {
            // Own settings replan just that item, and shared settings go through Session.Touch.
            if (_item?.Own != null) Session.Replan(_item) ; else Session.Touch();
        }
        finally { _changing = false; }
        if (reload) Load();
        else { ShowProblem(); ShowPresetName(); }
    }

    // ---- size list -------------------------------------------------------------------------

    public void Select(Item? item) { _item = item is { HasProblem: false } ? item : null; Load(); }

    private void TakeCustomMb()
    {
        if (_loading) return;
        // A comma is accepted as the decimal point, so "7,5" becomes 7.5. Text that does not
        // parse, or a value of zero or below, is replaced by the current target. BuildSizes then
        // checks the matching button, or none.
        if (double.TryParse(_customMb.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
        {
            R.TargetMb = v; Changed(); BuildSizes();
        }
        else _customMb.Text = R.TargetMb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void TakeCustomSize()
    {
        if (_loading) return;
        // Both values must parse and be at least 64. Otherwise nothing changes, and the boxes keep
        // the typed text until the next Load.
        if (int.TryParse(_customW.Text, out int w) && int.TryParse(_customH.Text, out int h) && w >= 64 && h >= 64)
        {
            R.CustomWidth = w;
            R.CustomHeight = h;
            Changed();
        }
    }

    private void BuildSizes()
    {
        _sizes.Children.Clear();
        // A new group name on every rebuild keeps the radio group limited to this set of buttons.
        string group = Guid.NewGuid().ToString();
        foreach (double mb in Session.Data.LoadSettings().SizePresets)
        {
            var b = new RadioButton
            {
                Content = "Under " + mb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " MB",
                Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group,
                IsChecked = Math.Abs(mb - R.TargetMb) < 0.005,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Each button's handler uses its own mb from the loop and also copies it into the
            // custom box.
            b.Checked += (_, _) =>
            {
                if (_loading) return;
                R.TargetMb = mb;
                _customMb.Text = mb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                Changed();
            };
            _sizes.Children.Add(b);
        }
    }

    private void EditSizes()
    {
        var s = Session.Data.LoadSettings();
        // The check function always returns null, so the dialog shows no warning.
        string? text = NameDialog.Ask(Window.GetWindow(this), "The size buttons",
            "Sizes in megabytes, separated by commas. These are the limits of the places " +
            "you send videos to: messaging apps, email, upload forms.",
            string.Join(", ", s.SizePresets.Select(v => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))), "Save",
            _ => null);
        if (text == null) return;
        // Splits on commas, semicolons and spaces. Unreadable entries become 0 and are dropped by
        // the 0.5 lower bound, and the rest are de-duplicated, sorted and cut to the ten smallest.
        // For example, "25, 8, abc, 8, 0.2" gives 8 and 25.
        var values = text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0)
            .Where(v => v >= 0.5 && v <= 100_000).Distinct().OrderBy(v => v).Take(10).ToList();
        // If no value survives, the existing list is kept.
        if (values.Count == 0) return;
        s.SizePresets = values;
        Session.Data.SaveSettings(s);
        BuildSizes();
    }

    // ---- presets ---------------------------------------------------------------------------

    private void SavePreset()
    {
        if (!Session.Allowed()) return;
        var win = Window.GetWindow(this);
        // The suggested name is the session's preset name when editing shared settings that have
        // one; otherwise it is the recipe's GoalLabel. An existing name only triggers a warning,
        // and saving replaces that preset.
        string? name = NameDialog.Ask(win, "Save these settings as a preset", "A name for the preset:",
            Session.PresetName.Length > 0 && _item?.Own == null ? Session.PresetName : R.GoalLabel, "Save",
            n => Session.Data.Preset(n) != null ? "A preset of that name exists already and will be replaced." : null);
        if (name == null) return;
        Session.Data.SavePreset(name, R.Save());
        // Pinned presets are synced to SendTo. A failure there is logged and does not undo the
        // save.
        try { SendTo.Sync(Session.Data.Presets().Where(p => p.Pinned).Select(p => p.Name)); }
        catch (Exception e) { Log.Write("Send to: " + e.Message); }
        // Shared settings are recorded under the new name, so ShowPresetName can select it. Own
        // settings leave the session's preset name alone.
        if (_item?.Own == null) Session.SetRecipe(R, name);
        Load();
        Session.Say("Saved the preset \"" + name + "\".");
    }

    // ---- refreshing what is shown ------------------------------------------------------------

    private void ShowAdvanced(bool open)
    {
        _advanced.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _advancedToggle.Content = open ? "Hide advanced settings" : "Advanced: format, resolution, sound…";
    }

    private void ShowQualityNote()
    {
        // Balanced, and any other value, falls through to the default arm.
        _qualityNote.Text = R.Quality switch
        {
            QualityLevel.Identical => "As small as it goes without a difference you could find by looking. Often a modest saving.",
            QualityLevel.High => "Very close to the original; differences only show when frames are compared side by side.",
            QualityLevel.Small => "Clearly smaller files, with softening you may notice in busy scenes. Try a sample first.",
            _ => "Good quality, much smaller: the everyday choice.",
        };
    }

    private void ShowEncoder()
    {
        // Until the encoders are ready, only the testing message shows and the format note stays
        // hidden.
        if (!Encoders.Ready)
        {
            _encoderNote.Text = Encoders.Testing ? "Trying this PC's encoders…" : "";
            _formatNote.Visibility = Visibility.Collapsed;
            return;
        }
        var pick = Encoders.Pick(R.Codec, R.Hardware);
        _encoderNote.Text = pick != null
            ? "Will use: " + pick.Label + (pick.Family == "mf" && !pick.Hardware ? ". It has one speed, so \"Speed\" changes nothing." : ".")
            : R.Hardware == HardwareKind.Hardware
                ? "This PC's graphics card has no working " + Recipe.CodecName(R.Codec) + " encoder."
                : "No software " + Recipe.CodecName(R.Codec) + " encoder here.";
        // The first matching case wins, so a missing encoder hides the codec warnings. The WebM
        // note appears only for codecs other than AV1 and HEVC.
        string? note =
            !Encoders.Has(R.Codec) ? "This PC has no working " + Recipe.CodecName(R.Codec) + " encoder. See Settings for what was found." :
            R.Codec == Codec.Av1 ? "AV1 does not play on older phones and TVs, or in Windows' own player without the free AV1 extension." :
            R.Codec == Codec.Hevc ? "HEVC needs a fairly recent device; Windows' own player needs the HEVC extension." :
            R.Container == ContainerKind.Webm ? "WebM plays in browsers; many phones and TVs will not open it." : null;
        _formatNote.Text = note ?? "";
        _formatNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowBodies()
    {
        // Each group shows exactly one body, the one matching the current choice.
        _sizeBody.Visibility = R.Goal == GoalKind.Size ? Visibility.Visible : Visibility.Collapsed;
        _qualityBody.Visibility = R.Goal == GoalKind.Quality ? Visibility.Visible : Visibility.Collapsed;
        _percentBody.Visibility = R.Goal == GoalKind.Percent ? Visibility.Visible : Visibility.Collapsed;
        _customRes.Visibility = R.Resolution == ResKind.Custom ? Visibility.Visible : Visibility.Collapsed;
        _audioRate.Visibility = R.Audio == AudioKind.Reencode ? Visibility.Visible : Visibility.Collapsed;
        _besideBody.Visibility = R.Output == OutputKind.Beside ? Visibility.Visible : Visibility.Collapsed;
        _folderBody.Visibility = R.Output == OutputKind.Folder ? Visibility.Visible : Visibility.Collapsed;
        _replaceBody.Visibility = R.Output == OutputKind.Replace ? Visibility.Visible : Visibility.Collapsed;
        ShowProblem();
    }

    private void ShowProblem()
    {
        var problems = R.Problems();
        // Only the first problem is shown.
        _problem.Text = problems.Count > 0 ? problems[0] : "";
        _problem.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowPresetName()
    {
        // _loading keeps the SelectionChanged handler from applying the preset it is merely
        // showing.
        _loading = true;
        try
        {
            // The preset named in the session is shown only while the recipe is exactly
            // as it was saved. Change anything and nothing is selected any more.
            _presets.SelectedItem = _item?.Own == null && Session.PresetName.Length > 0 && !Session.PresetEdited
                ? _presets.Items.Cast<string>().FirstOrDefault(n => n.Equals(Session.PresetName, StringComparison.OrdinalIgnoreCase))
                : null;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Rebuilds the panel from R. Control values are written under _loading so that nothing writes
    /// back. The Show methods run after the flag is cleared, and ShowPresetName sets it again for
    /// itself.
    /// </summary>
    public void Load()
    {
        _loading = true;
        try
        {
            _scope.IsEnabled = _item != null;
            _scopeNote.Text = _item == null ? "Select one video in the list to give it settings of its own."
                : _item.Own != null ? "Only " + _item.Name + ". The other videos keep the shared settings."
                : "Every video that has no settings of its own.";
            // Clearing the preset items drops the selection, and ShowPresetName restores it after
            // the finally block.
            _presets.Items.Clear();
            foreach (var preset in Session.Data.Presets()) _presets.Items.Add(preset.Name);
            // Pills, combos and the checkbox refresh through the loaders that were registered when
            // they were built.
            foreach (var l in _loaders) l();
            BuildSizes();
            _customMb.Text = R.TargetMb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _percent.Value = R.Percent;
            _percentLabel.Text = PercentText(R.Percent);
            _customW.Text = R.CustomWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _customH.Text = R.CustomHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _suffix.Text = R.Suffix;
            _folder.Text = R.Folder;
        }
        finally { _loading = false; }
        ShowPresetName();
        ShowQualityNote();
        ShowEncoder();
        ShowBodies();
    }
}
