/*
 * Lists the saved presets as cards. Each card can load, pin to Send to, rename, export or delete
 * its preset, and the top of the page offers import and export-all. Refresh rebuilds the whole
 * list from Session.Data each time the page is shown and after every change, so each card's
 * handlers capture that rebuild's preset and its parsed recipe. Every action first asks
 * Session.Allowed() and stops if it refuses. Pinning, unpinning, and renaming or deleting a pinned
 * preset are followed by SyncSendTo, which passes the pinned names to SendTo.Sync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using Mint.Client;

using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>Your presets and the Send to menu. A preset holds a full set of settings behind a name.
/// One pinned to <see cref="SendTo"/> appears in Explorer's right-click, Send to, and pressing it there
/// compresses whatever videos are selected. Presets can be exported to a file and imported from one.</summary>
public sealed class PresetsPage : PageBase
{
    public override string Title => "Presets";

    private readonly StackPanel _list = new();
    /// <summary>
    /// One note instance is kept across rebuilds. Refresh clears it from _list and adds it back, so
    /// its text survives a Refresh.
    /// </summary>
    private readonly TextBlock _note = Kit.T(string.Empty, 12.5, Kit.Good, wrap: true);

    public PresetsPage() => Content = _list;

    public override void Shown() => Refresh();

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SyncSendTo()
    {
        // The full set of pinned names is recomputed from Session.Data on each call, so Sync
        // always receives every pinned name, not just the one that changed. If it fails, the
        // change to the data stays and only the menu is left behind.
        try { SendTo.Sync(Session.Data.Presets().Where(p => p.Pinned).Select(p => p.Name)); }
        catch (Exception e)
        {
            Log.Write("Send to: " + e);
            Say("The Send to menu could not be changed: " + e.Message, true);
        }
    }

    public override void Refresh()
    {
        _list.Children.Clear();
        var presets = Session.Data.Presets();
        // The owner window is looked up once per rebuild and shared by the rename and delete
        // dialogs.
        var owner = Window.GetWindow(this);

        var import = new Button { Content = "Import presets…" };
        var exportAll = Kit.Ghost("Export all…");
        import.Click += (_, _) =>
        {
            if (!Session.Allowed()) return;
            var dialog = new OpenFileDialog
            {
                Filter = "Squeeze presets (*.squeezepreset)|*.squeezepreset|All files (*.*)|*.*",
                Title = "Import presets",
            };
            // Cancelling the file dialog does nothing. Only IO, access and invalid-data errors
            // become a note; any other exception is not caught here.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                var imported = PresetFiles.Import(Session.Data, dialog.FileName);
                // Refresh runs before Say so the new list is in place, and the note's text is then
                // kept on the reused note.
                Refresh();
                Say(imported.Count == 0 ? "That file holds no presets."
                    : $"Imported {Fmt.Count(imported.Count, "preset", "presets")}: " +
                      string.Join(", ", imported) + ".");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
                { Say("Could not import: " + error.Message, true); }
        };
        // Exports the list captured by this rebuild. Every change calls Refresh, so that list is
        // current.
        exportAll.Click += (_, _) => Export(presets, "Squeeze presets");

        var intro = Kit.Card(Kit.Stack(10, Kit.T(
            "A preset is a full set of settings saved under a name. Choose your settings on the " +
            "Videos page and press \"Save as preset\"; use it there, or here. A preset pinned to the Send " +
            "to menu starts compressing whatever videos you select in Explorer: right-click, Send to, " +
            "and its name.", 13, Kit.Dim, wrap: true),
            Kit.Inline(8, import, exportAll)), 16);
        intro.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(intro);

        _note.Margin = new Thickness(2, 0, 0, 12);
        // Visibility is recomputed here because the note is added back on each rebuild.
        _note.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Add(_note);

        foreach (var preset in presets)
        {
            // Each preset's recipe is parsed once per rebuild. The recipe and its problem list are
            // shared by the Use, pin and card text.
            var recipe = Recipe.Load(preset.Recipe);

            var head = Kit.T(preset.Name, 14.5, bold: true, wrap: true);
            // A pinned starter preset, for example, reads "Starter preset   ·   in the Send to
            // menu" in Accent.
            var tag = Kit.T((preset.BuiltIn ? "Starter preset" : "Yours") +
                            (preset.Pinned ? "   ·   in the Send to menu" : ""),
                11.5, preset.Pinned ? Kit.Accent : Kit.Dim, bold: true, wrap: false);
            var settings = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            if (preset.About.Length > 0)
                settings.Children.Add(Kit.T(preset.About, 12.5, Kit.Fg, wrap: true));
            foreach (var line in recipe.Describe())
                settings.Children.Add(Kit.T("•  " + line, 12.5, Kit.Dim, wrap: true));
            var missing = recipe.Problems();
            if (missing.Count > 0)
                settings.Children.Add(Kit.T("To be filled in before it can run: " +
                    string.Join(" ", missing), 12.5, Kit.Watch, wrap: true));

            var use = new Button { Content = "Use on the Videos page" };
            var send = Kit.Ghost(preset.Pinned ? "Take out of the Send to menu" : "Pin to the Send to menu");
            var rename = Kit.Ghost("Rename…");
            var export = Kit.Ghost("Export…");
            var delete = Kit.Ghost("Delete");

            use.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                Session.SetRecipe(recipe, preset.Name);
                // A preset with problems still loads, but the message includes the first problem
                // and is passed as a warning.
                Session.Say($"Loaded the preset \"{preset.Name}\"." +
                            (missing.Count > 0 ? " " + missing[0] : ""), missing.Count > 0);
                Kit.Navigate?.Invoke("Videos");
            };
            // An unfinished preset cannot be pinned, but an already pinned one can always be
            // unpinned. ShowOnDisabled keeps the explanatory tooltip available when the button is
            // disabled.
            send.IsEnabled = preset.Pinned || missing.Count == 0;
            send.ToolTip = missing.Count > 0 && !preset.Pinned
                ? "This preset still has blanks to fill in, so it cannot run by itself yet. Fill them in on " +
                  "the Videos page and save it under a name of its own."
                : "Adds \"" + SendTo.PresetEntry(preset.Name) +
                  "\" to the menu you get from right-click, Send to, in Explorer. Choosing it compresses " +
                  "the selected videos with this preset at once.";
            ToolTipService.SetShowOnDisabled(send, true);
            send.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                // preset.Pinned still holds the value from before the toggle, so the note after
                // Refresh describes the change just made.
                Session.Data.PinPreset(preset.Id, !preset.Pinned);
                Refresh();
                Say(preset.Pinned ? $"\"{preset.Name}\" is no longer in the Send to menu."
                    : $"\"{SendTo.PresetEntry(preset.Name)}\" is in the Send to menu now.");
                // After the note, so a failure's note replaces it rather than being overwritten.
                SyncSendTo();
            };
            rename.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                // The validator returns null to accept a name, or an error text to reject it. A
                // name equal to the current one ignoring case is accepted, so a rename can change
                // only the letter case.
                var name = NameDialog.Ask(owner, "Rename the preset", "The new name:", preset.Name,
                    "Rename", n => n.Equals(preset.Name, StringComparison.OrdinalIgnoreCase) ||
                                   Session.Data.Preset(n) is null ? null : "There is already a preset of that name.");
                // A cancelled dialog returns null. A name identical to the current one changes
                // nothing.
                if (name is null || name == preset.Name) return;
                // The duplicate check is repeated after the dialog closes, using the same
                // case-insensitive comparison.
                if (!name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase) &&
                    Session.Data.Preset(name) is not null) { Say("There is already a preset of that name.", true); return; }
                Session.Data.RenamePreset(preset.Id, name);
                Refresh();
                Say($"Renamed to \"{name}\".");
                // Only pinned presets have a menu entry whose name must follow the rename. The
                // sync comes after the note, so a failure's note replaces it.
                if (preset.Pinned) SyncSendTo();
            };
            export.Click += (_, _) => Export(new[] { preset }, preset.Name);
            delete.Click += (_, _) =>
            {
                if (!Session.Allowed()) return;
                // A starter preset gets a warning that it will not come back by itself.
                if (!Dialog.Confirm(owner, $"Delete the preset \"{preset.Name}\"?",
                    preset.BuiltIn ? "This is one of the starter presets. It will not come back by itself."
                                   : "The preset is removed from Squeeze. Videos it was used on are not affected.",
                    "Delete")) return;
                Session.Data.DeletePreset(preset.Id);
                Refresh();
                Say($"Deleted \"{preset.Name}\".");
                // Removes the deleted preset's entry from the menu; unpinned presets never had
                // one. After the note, so a failure's note replaces it.
                if (preset.Pinned) SyncSendTo();
            };

            var card = Kit.Card(Kit.Stack(4, tag, head, settings, new System.Windows.Controls.Border { Height = 6 },
                Kit.Inline(8, use, send, rename, export, delete)), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }

        // With no presets, a hint follows the intro card and the note.
        if (presets.Count == 0)
            _list.Children.Add(Kit.T("No presets. Choose your settings on the Videos page and press " +
                                     "\"Save as preset\".", 13, Kit.Dim, wrap: true));
    }

    /// <summary>Saves the given presets to a preset file chosen by the user.</summary>
    private void Export(IReadOnlyList<Preset> presets, string name)
    {
        // A refused action or an empty list exports nothing.
        if (!Session.Allowed() || presets.Count == 0) return;
        // Splitting on invalid file-name characters and joining the pieces drops those characters,
        // so "Web/Email" becomes "WebEmail" as the suggested name.
        var safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        var path = Kit.AskPresetFile(safe);
        if (path is null) return;
        try
        {
            // The count reported is the one returned by PresetFiles.Export. Only IO and access
            // errors become a note.
            var count = PresetFiles.Export(presets, path);
            Say($"Saved {Fmt.Count(count, "preset", "presets")} to {path}.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { Say("Could not save: " + error.Message, true); }
    }
}
