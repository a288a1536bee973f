/*
 * Builds the History page from the session's stored records: a card with the lifetime space saved
 * and video count, then one card per record. Each record card shows the outcome and file paths,
 * and has buttons to reveal the output, reload the settings, show the settings list or delete the
 * entry. Refresh rebuilds everything from the store on each call. It runs whenever the page is
 * shown and after a deletion, so the page keeps no state beyond the panel.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Squeeze.Core;

namespace Squeeze.Ui;

public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Caps the record cards; the rest are summed up in one closing line. For example, 450 fetched
    /// records give 300 cards and "…and 150 older ones."
    /// </summary>
    const int MaxShown = 300;
    public override string Title => "History";
    readonly StackPanel _list = new();

    public HistoryPage() { Content = _list; }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        // Clearing first is what lets Refresh run again after a removal; without it each call
        // would append a second copy of every card.
        _list.Children.Clear();
        var all = Session.Data.History(1000);
        var saved = Session.Data.LifetimeSaved;
        var count = Session.Data.LifetimeVideos;
        var stat = new Stat("Space saved so far", 30);
        // The amount and the count are checked separately, so videos that saved nothing still read
        // "across N videos" beside a dash with no colour.
        stat.Set(saved > 0 ? Fmt.Size(saved) : "–",
                 count > 0 ? "across " + Fmt.Count(count, "video", "videos") + ", since Squeeze was installed" : "Nothing yet",
                 saved > 0 ? Kit.Good : null);
        var total = Kit.Card(stat);
        total.Margin = new Thickness(0, 0, 0, 12);
        _list.Children.Add(total);

        // With no records, the lifetime card stays on top and an explanatory card follows; nothing
        // else is built.
        if (all.Count == 0)
        {
            _list.Children.Add(Kit.Card(Kit.Stack(6,
                Kit.T("No videos yet", 15, bold: true),
                Kit.T("Each video you compress is listed here with its date, its size before and after, the time it took and the settings used. From here the result can be shown in its folder, and the same settings used again.", 13, Kit.Dim, wrap: true))));
            return;
        }
        foreach (var h in all.Take(MaxShown))
        {
            var recipe = Recipe.Load(h.Recipe);
            var edits = Edits.Load(h.Edits);
            // Any verdict other than "Done" is shown as "original kept" in the watch colour, and
            // its after-size, change and saved amount are left out.
            var ok = h.Verdict == "Done";
            var name = Kit.T(h.Name, 14, bold: true, wrap: true)!;
            name.ToolTip = h.Path;
            var when = Kit.T($"{Fmt.Local(h.Ts):ddd d MMM yyyy, HH:mm}   ·   {h.Label}" +
                             (edits.Any ? "   ·   " + edits.Describe() : ""), 12.5, Kit.Accent, bold: true)!;
            var result = Kit.T(ok
                    ? $"{Fmt.Size(h.BytesBefore)}  →  {Fmt.Size(h.BytesAfter)}   ({Fmt.Change(h.BytesBefore, h.BytesAfter)}, {Fmt.Size(h.Saved)} saved)   ·   took {Fmt.Duration(TimeSpan.FromSeconds(h.Seconds))}"
                    : $"Original kept ({Fmt.Size(h.BytesBefore)}): it was already small enough, or the result would not have been smaller",
                13, ok ? Kit.Good : Kit.Watch, wrap: true)!;
            var file = Kit.T(h.Output, 12.5, Kit.Dim, wrap: true)!;
            // Collapsed rather than hidden, so an entry with no output leaves no gap in the stack.
            file.Visibility = h.Output.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The recipe lines are built now but stay collapsed until the "Show the settings"
            // button toggles them.
            var lines = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var line in recipe.Describe()) lines.Children.Add(Kit.T("•  " + line, 12.5, Kit.Dim, wrap: true)!);

            var reveal = new Button { Content = "Show in folder" };
            // Checked only when Refresh runs; the tooltip tells apart an empty output path from a
            // file that has since gone.
            reveal.IsEnabled = h.Output.Length > 0 && File.Exists(h.Output);
            reveal.ToolTip = reveal.IsEnabled ? null
                : h.Output.Length > 0 ? "The file is no longer there." : "Nothing was written.";
            // WPF shows no tooltip on a disabled control by default; this lets the reason appear.
            ToolTipService.SetShowOnDisabled(reveal, true);
            reveal.Click += (_, _) => Kit.Reveal(h.Output);

            var again = Kit.Ghost("Do it again with these settings");
            // Prefers the original video and falls back to the output file. If neither exists, the
            // click applies only the settings.
            var source = File.Exists(h.Path) ? h.Path : h.Output;
            again.ToolTip = File.Exists(source)
                ? "Puts these exact settings back on the Videos page, with this video in the list."
                : "Puts these exact settings back on the Videos page. The video itself is no longer where it was.";
            again.Click += async (_, _) =>
            {
                if (!Session.Allowed() || Session.Running) return;
                Session.SetRecipe(recipe, h.Label, edited: false);
                Kit.Navigate?.Invoke("Videos");
                // Each added item gets a clone of the stored edits, so changes on the Videos page
                // do not alter this history entry's copy. The output already has them, so it
                // comes in without any, or a trim or turn would be made twice.
                bool original = !source.Equals(h.Output, StringComparison.OrdinalIgnoreCase);
                if (File.Exists(source)) await Session.Add([source], false, _ =>
                    (null, original ? edits.Clone() : new Edits()));
                Session.Say($"Loaded the settings used on {h.Name} on {Fmt.Local(h.Ts):d MMM yyyy}.");
            };

            var settings = Kit.Ghost("Show the settings");
            settings.Click += (_, _) =>
            {
                lines.Visibility = lines.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                settings.Content = lines.Visibility == Visibility.Visible ? "Hide the settings" : "Show the settings";
            };
            var remove = Kit.Ghost("Remove from history");
            remove.ToolTip = "Takes this entry off the list. No video is touched, and the space-saved total stays as it is.";
            remove.Click += (_, _) => { if (Session.Allowed()) { Session.Data.DeleteHistory(h.Id); Refresh(); } };

            var card = Kit.Card(Kit.Stack(3, when, name, result, file,
                new Border { Height = 6 }, Kit.Inline(8, reveal, again, settings, remove), lines), 14);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }
        if (all.Count > MaxShown)
            _list.Children.Add(Kit.T($"…and {all.Count - MaxShown:N0} older ones.", 12.5, Kit.Faint));
    }
}
