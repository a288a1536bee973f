/*
 * Builds the main page: a list of rows for the session's queued items, a toolbar for adding,
 * removing and reordering them, a bottom bar with totals, overall progress and run buttons, and a
 * recipe panel for a single selected item. Session events drive every refresh: list changes
 * rebuild the rows, plan and item changes update rows and totals, progress and state changes
 * redraw the bar, and the end of a run may open a summary. Rows are cached per item so rebuilding
 * reuses them. ShowState is the central refresh: it sets which buttons are shown and enabled, and
 * it redraws progress while a run is going.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>
/// The main screen: the queue of video files, what is running, and the recipe
/// of the chosen video.
/// </summary>
public sealed class VideosPage : PageBase
{
    /// <summary>
    /// Extended selection lets several rows go to Remove at once, while reordering and the recipe
    /// panel act only when exactly one row is selected.
    /// </summary>
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended, BorderThickness = new Thickness(0),
        Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Maps each queued item to its row, so item events can find their row and a rebuild does not
    /// recreate rows for items still in the queue.
    /// </summary>
    private readonly Dictionary<Item, VideoRow> _rows = [];
    private readonly RecipePanel _panel = new();
    /// <summary>
    /// Drop hint that shares the list's grid cell and is shown only while the queue is empty.
    /// </summary>
    private readonly Border _empty;
    private readonly TextBlock _message = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _totals = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _overallText = Kit.T("", 12.5, Kit.Dim);
    private readonly Meter _overall = new(8);
    private readonly Button _start = new() { Content = "Start", MinWidth = 110 };
    private readonly Button _pause = Kit.Ghost("Pause");
    private readonly Button _skip = Kit.Ghost("Skip this one");
    private readonly Button _stop = Kit.Ghost("Stop");
    private readonly Button _remove = Kit.Ghost("Remove");
    private readonly Button _clearDone = Kit.Ghost("Clear finished");
    private readonly Button _up = Kit.Icon("\uE70E", "Move up the queue (Alt+Up)");
    private readonly Button _down = Kit.Icon("\uE70D", "Move down the queue (Alt+Down)");
    /// <summary>
    /// Pause, Skip and Stop, shown in place of Start while a run is going.
    /// </summary>
    private readonly StackPanel _running;
    /// <summary>
    /// Set by Start and read by Finished to decide whether a summary may be shown.
    /// </summary>
    private bool _quiet;

    public override string Title => "Videos";
    public override bool Fills => true;

    public VideosPage()
    {
        var add = new Button { Content = "Add videos…" };
        add.Click += async (_, _) =>
        {
            var dialog = new OpenFileDialog { Multiselect = true, Title = "Add videos",
                Filter = "Videos|" + string.Join(";", Session.VideoExtensions.Select(e => "*" + e)) + "|All files (*.*)|*.*" };
            // ShowDialog returns a nullable bool, and cancelling gives false, so only an explicit
            // true adds files.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddAsync(dialog.FileNames);
        };
        var folders = Kit.Ghost("Add a folder…");
        folders.Click += async (_, _) =>
        {
            var chosen = Kit.AskFolders("Add every video in these folders", allowAdd: true);
            // A null or empty answer from the folder picker means nothing was chosen.
            if (chosen is { Length: > 0 }) await AddAsync(chosen);
        };

        _remove.Click += (_, _) => Session.Remove(Selected());
        // Removes every item whose state is neither Waiting nor Working.
        _clearDone.Click += (_, _) => Session.Remove(Session.Items.Where(i => i.State is not (ItemState.Waiting or ItemState.Working)).ToList());
        _up.Click += (_, _) => MoveSelected(-1);
        _down.Click += (_, _) => MoveSelected(1);

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // This group is added before the buttons on the left because a DockPanel's last child
        // fills the remaining space.
        var order = Kit.Inline(6, _up, _down, _remove, _clearDone);
        DockPanel.SetDock(order, Dock.Right);
        toolbar.Children.Add(order);
        toolbar.Children.Add(Kit.Inline(8, add, folders));

        _empty = new Border
        {
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(30),
            Margin = new Thickness(0, 0, 0, 0),
            Child = Kit.Stack(8,
                Centre(Kit.T("Drop videos or folders here", 19, bold: true)),
                Centre(Kit.T("or use \"Add videos\", or right-click files in Explorer and choose Send to, Compress with Squeeze.", 13, Kit.Dim, wrap: true)),
                Centre(Kit.T("MP4, MOV, MKV, WebM, AVI, WMV and phone or screen recordings. Your originals are never changed, and nothing leaves this PC.", 12.5, Kit.Faint, wrap: true))),
            VerticalAlignment = VerticalAlignment.Center,
        };

        _list.SelectionChanged += (_, _) => SelectionChanged();
        _list.KeyDown += (_, e) =>
        {
            // While Alt is held, WPF reports the arrow key in SystemKey rather than Key, and the
            // exact Alt check leaves out combinations such as Alt+Shift.
            if (e.Key == Key.Delete) { Session.Remove(Selected()); e.Handled = true; }
            else if (e.SystemKey == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt) { MoveSelected(-1); e.Handled = true; }
            else if (e.SystemKey == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt) { MoveSelected(1); e.Handled = true; }
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        // Turning off content scrolling makes the list scroll by pixels instead of jumping a whole
        // row at a time.
        ScrollViewer.SetCanContentScroll(_list, false);

        _start.Click += async (_, _) => await Start();
        // Does nothing when there is no run control, and ShowState then switches the button's
        // label between Pause and Resume.
        _pause.Click += (_, _) => { var c = Session.Control; if (c != null) { if (c.Paused) c.Resume(); else c.Pause(); ShowState(); } };
        _skip.Click += (_, _) => Session.Control?.Skip();
        _stop.Click += (_, _) =>
        {
            var con = Session.Control;
            if (con == null) return;
            // The run is cancelled only once the user confirms.
            if (Dialog.Confirm(Window.GetWindow(this), "Stop the queue?", "The video being worked on is abandoned and its unfinished file removed. Videos already finished stay as they are, and no original is touched. Everything not done stays in the list.", "Stop"))
                con.Cancel();
        };
        _running = Kit.Inline(8, _pause, _skip, _stop);

        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var actions = Kit.Inline(10, _running, _start);
        DockPanel.SetDock(actions, Dock.Right);
        actions.Margin = new Thickness(14, 0, 0, 0);
        actions.VerticalAlignment = VerticalAlignment.Bottom;
        bar.Children.Add(actions);
        _overallText.Margin = new Thickness(0, 4, 0, 0);
        bar.Children.Add(Kit.Stack(3, _totals, _overall, _overallText, _message));

        var listArea = new Grid();
        listArea.Children.Add(_list);
        // Added after the list so that, in the same grid cell, the hint draws on top of it.
        listArea.Children.Add(_empty);

        var left = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(bar, Dock.Bottom);
        left.Children.Add(toolbar);
        left.Children.Add(bar);
        // Added last, so the list card fills the space between the toolbar and the bottom bar.
        left.Children.Add(Kit.Card(listArea, 8));

        var right = Kit.Card(_panel, 0);
        right.Margin = new Thickness(14, 0, 0, 0);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition());
        // The recipe column is fixed at 430 pixels, and the first column takes the rest of the
        // width.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        split.Children.Add(left);
        Grid.SetColumn(right, 1);
        split.Children.Add(right);

        Content = split;

        Session.ListChanged += Rebuild;
        // A plan change can touch every item, so every row is refreshed.
        Session.PlansChanged += () => { foreach (var r in _rows.Values) r.Update(); ShowTotals(); };
        // Only the changed item's row is refreshed, and an item without a row is ignored apart
        // from the totals.
        Session.ItemChanged += item => { if (_rows.TryGetValue(item, out var r)) r.Update(); ShowTotals(); };
        Session.ProgressChanged += ShowProgress;
        Session.StateChanged += ShowState;
        Session.RunFinished += Finished;
        // New encoders can change what each plan can do, so plans are redone and Start's enabled
        // state is checked again.
        Encoders.Changed += () => Session.Post(() => { Session.Replan(); ShowState(); });
        // The events above fire only on change, so the page fills itself once here.
        Rebuild();
        ShowState();
    }

    private static TextBlock Centre(TextBlock t) { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; return t; }

    private List<Item> Selected() => _list.SelectedItems.Cast<VideoRow>().Select(r => r.Item).ToList();

    private void SelectionChanged()
    {
        var chosen = Selected();
        // The recipe panel shows only a single selection, and null clears it when none or several
        // rows are selected.
        _panel.Select(chosen.Count == 1 ? chosen[0] : null);
        ShowState();
    }

    private void MoveSelected(int by)
    {
        var chosen = Selected();
        if (chosen.Count != 1) return;
        Session.Move(chosen[0], by);
        // The moved row is selected again and scrolled into view, so repeated Alt+Up keeps acting
        // on the same video.
        if (_rows.TryGetValue(chosen[0], out var row)) { _list.SelectedItem = row; _list.ScrollIntoView(row); }
    }

    // ---------------- filling the list ----------------

    private void Rebuild()
    {
        // Taken before Items.Clear, which would wipe the selection.
        var chosen = Selected();
        // Cached rows of items that have left the session are dropped.
        foreach (var gone in _rows.Keys.Where(k => !Session.Items.Contains(k)).ToList()) _rows.Remove(gone);
        _list.Items.Clear();
        foreach (var item in Session.Items)
        {
            if (!_rows.TryGetValue(item, out var row)) _rows[item] = row = new VideoRow(item, this);
            _list.Items.Add(row);
        }
        foreach (var item in chosen)
            if (_rows.TryGetValue(item, out var row) && Session.Items.Contains(item)) _list.SelectedItems.Add(row);
        _empty.Visibility = Session.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowTotals();
        ShowState();
    }

    private void ShowTotals()
    {
        // Only waiting items with a plan that has no problem are counted, since the pattern also
        // fails on a null plan.
        var waiting = Session.Waiting.Where(i => i.Plan is { Problem: null }).ToList();
        if (waiting.Count == 0) { _totals.Text = Session.Items.Count == 0 ? "" : "Nothing is waiting."; return; }
        // For example, waiting videos of 100 MB and 300 MB predicted at 30 MB and 90 MB show about
        // 400 MB going to about 120 MB.
        long before = waiting.Sum(i => i.Info.Bytes), after = waiting.Sum(i => i.Plan.PredictedBytes);
        double seconds = waiting.Sum(i => i.Plan.Duration);
        // If any plan is still an estimate, the line says so.
        bool guess = waiting.Any(i => i.Plan.Guess);
        _totals.Text = $"{Fmt.Count(waiting.Count, "video", "videos")} waiting, {Fmt.Clock(seconds)} in all:  {Fmt.Size(before)}  →  about {Fmt.Size(after)}" + (guess ? " (still estimating)" : "");
    }

    // ---------------- state and progress ----------------

    private void ShowProgress()
    {
        var item = Session.Current;
        if (item != null && _rows.TryGetValue(item, out var row)) row.ShowProgress();
        // The row still updates, but the overall bar is drawn only during a run with a positive
        // total length.
        if (!Session.Running || Session.TotalSeconds <= 0) return;
        // The current video's length comes from its plan, else from its file info, else 0.
        double length = Session.Current?.Plan?.Duration ?? Session.Current?.Info.Duration ?? 0;
        // Finished seconds plus the finished share of the current video, over the total. With 600
        // s in all, 200 s done and a 100 s video at 50%, that is (200 + 50) / 600, about 42%.
        double fraction = Math.Clamp((Session.DoneSeconds + (Session.Current?.Progress?.Fraction ?? 0) * length) / Session.TotalSeconds, 0, 1);
        _overall.Set(fraction * 100);
        var ran = DateTime.Now - Session.RunStarted;
        // Time left is elapsed × (1 − f) / f, so 120 s at 0.4 gives 180 s. It is shown only past
        // 2% and 8 seconds, while the ratio is still meaningful.
        string left = fraction > 0.02 && ran.TotalSeconds > 8
            ? "  ·  about " + Fmt.Duration(TimeSpan.FromSeconds(ran.TotalSeconds * (1 - fraction) / fraction)) + " left" : "";
        int left2 = Session.Waiting.Count();
        _overallText.Text = $"{fraction * 100:0}% of the queue{left}  ·  {left2} still waiting" + (Session.Control?.Paused == true ? "  ·  paused" : "");
    }

    private void ShowState()
    {
        bool running = Session.Running;
        _running.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        _start.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        // Start needs no busy session, ready encoders, and at least one waiting item with a usable
        // plan, which is the same filter the totals use.
        _start.IsEnabled = !Session.Busy && Encoders.Ready && Session.Waiting.Any(i => i.Plan is { Problem: null });
        _start.ToolTip = Encoders.Ready ? null : "Squeeze is finding out which encoders this PC has.";
        _pause.Content = Session.Control?.Paused == true ? "Resume" : "Pause";
        _overall.Visibility = _overallText.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        var chosen = Selected();
        // Remove is enabled when any selected item is not currently being worked on.
        _remove.IsEnabled = chosen.Any(i => i.State != ItemState.Working);
        _clearDone.IsEnabled = Session.Items.Any(i => i.State is not (ItemState.Waiting or ItemState.Working));
        _up.IsEnabled = _down.IsEnabled = chosen.Count == 1;

        // While the encoder test runs and encoders are not ready, its notice replaces the
        // session's message.
        _message.Text = !Encoders.Ready && Encoders.Testing ? "Trying this PC's encoders with a short test, once. This takes a few seconds." : Session.Message;
        _message.Foreground = Session.MessageIsProblem ? Kit.Watch : Kit.Dim;
        _message.Visibility = _message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the progress text, including "paused", in step with the buttons.
        if (running) ShowProgress();
    }

    // ---------------- files and the run ----------------

    public Task<List<Item>> AddAsync(IReadOnlyList<string> paths)
        => Session.Add(paths, Session.Data.LoadSettings().IncludeSubfolders);

    public async Task<List<ItemResult>?> Start(bool quiet = false)
    {
        // A null result means the run did not start.
        if (!Session.Allowed()) return null;
        _quiet = quiet;
        var owner = Window.GetWindow(this);
        // Quiet runs pass no callback. Otherwise the callback for an existing output path runs on
        // the UI thread through Dispatcher.Invoke, which waits until the dialog is answered.
        return await Session.Run(quiet ? null : path => Dispatcher.Invoke(() => ExistsDialog.Ask(owner, path)));
    }

    private void Finished(List<ItemResult> results, bool licenceEnded)
    {
        ShowState();
        // Quiet runs still refresh the buttons but never show a summary.
        if (_quiet) return;
        // One unremarkable video needs no report.
        bool anything = licenceEnded || results.Count > 1 || results.Any(r => r.Verdict != Verdict.Done || r.TargetMissed || r.Notes.Count > 0);
        // No summary is shown when there are no results, even if the licence ended.
        if (!anything || results.Count == 0) return;
        SummaryDialog.Show(Window.GetWindow(this), results, licenceEnded);
    }

    public void Edit(Item item)
    {
        // Only waiting items without a problem can be edited.
        if (!Session.Allowed() || item.State != ItemState.Waiting || item.HasProblem) return;
        var dialog = new EditWindow(Window.GetWindow(this), item);
        if (dialog.ShowDialog() != true) return;
        // The queue goes on behind the window: a video that started meanwhile was planned with
        // the old edits, so new ones would be shown but never used.
        if (item.State != ItemState.Waiting) { Session.Say($"\"{item.Name}\" had already started, so the edits were not used.", true); return; }
        // Only this item is replanned with the new edits.
        item.Edits = dialog.Result; Session.Replan(item);
    }

    public SampleWindow? OpenSample(Item item, bool show = true)
    {
        // A sample needs a usable plan. With show set to false, the window is returned without
        // being shown, for the caller to use.
        if (!Session.Allowed() || item.HasProblem || item.Plan is not { Problem: null }) return null;
        var sample = new SampleWindow(Window.GetWindow(this), item);
        if (show) sample.Show();
        return sample;
    }
}
