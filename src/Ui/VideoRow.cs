/*
 * A WPF grid row that shows one queued video. It has a thumbnail column, a middle stack (name,
 * tags, media facts, plan or status line, notes and a progress meter) and a column of icon
 * buttons. The constructor builds the layout, wires the buttons to the owning page and the
 * session, then calls Update once. Update rebuilds every visible part from the item's current
 * state and can be called again whenever the item changes. ShowProgress refreshes only the meter
 * and its text, and Update also calls it while the item is working.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Squeeze.Core;

namespace Squeeze.Ui;

using Controls = System.Windows.Controls;
using SysWindow = System.Windows.Window;

// ---------------------------------------------------------------------------
// A video in the queue.

/// <summary>One item: thumbnail, file name, what was found, the plan (or result or progress), and its buttons.</summary>
internal sealed class VideoRow : Grid
{
    public Item Item { get; }
    private readonly Image _thumb = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _name = Kit.T("", 13.5, bold: true);
    private readonly TextBlock _tags = Kit.T("", 11.5, Kit.Accent, bold: true);
    private readonly TextBlock _facts = Kit.T("", 12, Kit.Dim, wrap: true);
    private readonly TextBlock _plan = Kit.T("", 12.5, wrap: true);
    private readonly TextBlock _notes = Kit.T("", 12, Kit.Watch, wrap: true);
    private readonly TextBlock _progressText = Kit.T("", 12, Kit.Dim);
    private readonly Meter _meter = new(6);
    private readonly StackPanel _progress;
    /// <summary>
    /// Set only after the thumbnail decodes, so later Update calls skip reloading it; it stays
    /// false after a failed load, so the next Update tries again.
    /// </summary>
    private bool _thumbSet;

    private readonly Button _edit = Kit.Icon("\uE7A8", "Trim, crop, rotate, flip or mute this video");
    private readonly Button _sample = Kit.Icon("\uE768", "Encode a few seconds and compare them with the original");
    private readonly Button _reveal = Kit.Icon("\uE838", "Show the result in its folder");
    private readonly Button _again = Kit.Icon("\uE72C", "Put this video back in the queue");

    public VideoRow(Item item, VideosPage page)
    {
        Item = item;
        Margin = new Thickness(2, 6, 6, 6);
        // The fixed 124-wide first column holds the 112-wide thumbnail plus a gap, the middle
        // column takes the remaining width, and the last column sizes to the buttons.
        ColumnDefinitions.Add(new() { Width = new GridLength(124) });
        ColumnDefinitions.Add(new());
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var thumbBox = new Border { Width = 112, Height = 64, CornerRadius = new CornerRadius(5), Background = Kit.Panel2, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Child = _thumb };
        Children.Add(thumbBox);

        var text = new DockPanel();
        _tags.Margin = new Thickness(10, 0, 0, 0); _tags.VerticalAlignment = VerticalAlignment.Center;
        // The tags are docked right and added before the name, so the name, as the DockPanel's
        // last child, fills whatever width is left.
        DockPanel.SetDock(_tags, Dock.Right);
        text.Children.Add(_tags);
        text.Children.Add(_name);

        _progress = Kit.Stack(0, _meter, _progressText);
        _progressText.Margin = new Thickness(0, 3, 0, 0);
        _progress.Margin = new Thickness(0, 5, 0, 0);

        var middle = Kit.Stack(2, text, _facts, _plan, _notes, _progress);
        SetColumn(middle, 1);
        Children.Add(middle);

        var buttons = Kit.Inline(2, _edit, _sample, _reveal, _again);
        buttons.VerticalAlignment = VerticalAlignment.Top;
        buttons.Margin = new Thickness(8, 0, 0, 0);
        SetColumn(buttons, 2);
        Children.Add(buttons);

        _edit.Click += (_, _) => page.Edit(item);
        _sample.Click += (_, _) => page.OpenSample(item, show: true);
        // Does nothing unless there is a result with a non-empty output path.
        _reveal.Click += (_, _) => { var output = item.Result?.Output; if (!string.IsNullOrEmpty(output)) Kit.Reveal(output); };
        _again.Click += (_, _) => Session.Requeue(item);
        Update();
    }

    private static string Facts(MediaInfo info)
    {
        // When probing reported a problem, only the file size is shown.
        if (info.Problem != null) return Fmt.Size(info.Bytes);

        var parts = new List<string>
        {
            Fmt.Clock(info.Duration, tenths: false),
            $"{info.Width} × {info.Height}",
            Fmt.Fps(info.Fps) + (info.Vfr ? " (variable)" : ""),
            info.CodecLabel,
            info.Container,
            Fmt.Rate(info.Bitrate),
            Fmt.Size(info.Bytes),
        };
        // Index 4 holds the container (clock, size, fps, codec, container), so the HDR label lands
        // between the codec and the container.
        if (info.Hdr != HdrKind.None) parts.Insert(4, info.HdrLabel);
        if (info.Audio.Count > 1) parts.Add($"{info.Audio.Count} sound tracks");
        else if (info.Audio.Count == 0) parts.Add("no sound");
        if (info.Subtitles.Count > 0) parts.Add(Fmt.Count(info.Subtitles.Count, "subtitle track", "subtitle tracks"));
        // Empty parts are dropped so that a blank codec label or container leaves no doubled
        // separator.
        return string.Join("  ·  ", parts.Where(p => p.Length > 0));
    }

    public void Update()
    {
        var item = Item;
        _name.Text = item.Name;
        _name.ToolTip = item.Path;
        _facts.Text = Facts(item.Info);

        var tags = new List<string>();
        if (item.Own != null) tags.Add("own settings");
        if (item.Edits.Any) tags.Add(item.Edits.Describe());
        _tags.Text = string.Join("  ·  ", tags);

        if (!_thumbSet && item.Thumb is { } thumb)
            try
            {
                _thumb.Source = Kit.Picture(thumb);
                _thumbSet = true;
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException) { }

        // The plan line has three cases: waiting with a plan, working, or anything else, which
        // shows the status.
        bool waiting = item.State == ItemState.Waiting, working = item.State == ItemState.Working;

        if (waiting && item.Plan is { } plan)
        {
            _plan.Text = "→  " + plan.Summary() + (plan.Problem == null && plan.Guess ? "  (estimating…)" : "");
            // A problem colours the line as bad, an impossible plan as a warning, and anything
            // else in the normal colour.
            _plan.Foreground = plan.Problem != null ? Kit.Bad : plan.Impossible ? Kit.Watch : Kit.Fg;
            _notes.Text = plan.Problem != null ? "" : string.Join("\n", plan.Notes);
        }
        else if (working)
        {
            // While working, the plan summary is shown only if the plan exists and has no problem.
            _plan.Text = item.Plan is { Problem: null } p ? "→  " + p.Summary() : "";
            _plan.Foreground = Kit.Fg;
            _notes.Text = "";
        }
        else
        {
            _plan.Text = item.Status;
            // Tone values other than these three fall back to the dim colour.
            _plan.Foreground = item.Tone switch { "good" => Kit.Good, "bad" => Kit.Bad, "watch" => Kit.Watch, _ => Kit.Dim };
            // Result notes are shown only for a finished result whose verdict is Done.
            _notes.Text = item.Result is { Verdict: Verdict.Done } r ? string.Join("\n", r.Notes) : "";
        }
        _notes.Visibility = _notes.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        _progress.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        if (working) ShowProgress();

        // Edit and sample are shown only for a waiting item without a problem. Sample is
        // additionally disabled until there is a plan without a problem.
        _edit.Visibility = _sample.Visibility = waiting && !item.HasProblem ? Visibility.Visible : Visibility.Collapsed;
        _sample.IsEnabled = item.Plan is { Problem: null };
        _reveal.Visibility = item.Result is { Output.Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        // Requeue is offered for any finished, failed or kept video, and for a skipped one only
        // when the skip was not caused by a problem.
        _again.Visibility = item.State is ItemState.Done or ItemState.Failed or ItemState.Kept || (item.State == ItemState.Skipped && !item.HasProblem) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Update just the progress part.</summary>
    public void ShowProgress()
    {
        var progress = Item.Progress;
        // With no progress yet, nothing changes, and the meter keeps its previous value.
        if (progress == null) return;
        _meter.Set(progress.Fraction * 100, null);

        // Uses the plan's duration when there is a plan, and otherwise the source duration.
        double length = Item.Plan?.Duration ?? Item.Info.Duration;
        var parts = new List<string> { $"{progress.Fraction * 100:0}%" };
        if (progress.Stage.Length > 0) parts.Add(progress.Stage);
        // The speed check avoids dividing by zero, and the fraction check hides the estimate at
        // completion. Example: fraction 0.4, length 300 s and speed 2 give (0.6 × 300) / 2 = 90 s
        // left.
        if (progress.Speed > 0 && progress.Fraction < 1)
        {
            parts.Add($"{progress.Speed:0.0#}× real time");
            parts.Add(Fmt.Duration(TimeSpan.FromSeconds((1 - progress.Fraction) * length / progress.Speed)) + " left");
        }
        _progressText.Text = string.Join("  ·  ", parts);
    }
}
