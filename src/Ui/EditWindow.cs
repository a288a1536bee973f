using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>
/// Trim, crop, turn, flip and mute one video, over a picture taken from it. Nothing is done
/// to the file here: the edits go with the video into the queue.
/// </summary>
public sealed class EditWindow : Window
{
    private readonly Item _item;
    private readonly double _length;
    private readonly Image _frame = new() { Stretch = Stretch.Fill };
    private readonly CropBox _crop = new();
    private readonly Grid _picture = new();
    private readonly Slider _start, _end;
    private readonly TextBlock _startText = Kit.T("", 12.5, Kit.Dim), _endText = Kit.T("", 12.5, Kit.Dim), _kept = Kit.T("", 12.5, Kit.Dim);
    private readonly TextBlock _cropText = Kit.T("", 12.5, Kit.Dim), _turnText = Kit.T("", 12.5, Kit.Dim);
    private readonly CheckBox _cropOn, _flipH, _flipV, _mute;
    private int _rotate;
    private bool _pushing;
    private CancellationTokenSource? _grab;
    // The picture follows a trim slider once it has stopped moving, not at every step of a drag.
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private double _settleAt;

    /// <summary>The edits as they stood when "Use these edits" was pressed.</summary>
    public Edits Result { get; private set; }

    public EditWindow(Window? owner, Item item)
    {
        _item = item;
        var edits = item.Edits;
        Result = edits.Clone();
        var info = item.Info;
        _length = Math.Max(0.1, info.Duration);

        Title = "Squeeze: edit " + item.Name;
        Owner = owner is { IsVisible: true } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Width = 1000;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Kit.Bg; Foreground = Kit.Fg; FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;

        // The picture and the crop box share one size, the video's shape, and turn and flip
        // together; the crop box works in the video's own pixels whichever way up it is shown,
        // which is the way round the crop is made.
        double fit = Math.Min(640.0 / Math.Max(1, info.Width), 400.0 / Math.Max(1, info.Height));
        _picture.Width = Math.Max(1, info.Width) * fit;
        _picture.Height = Math.Max(1, info.Height) * fit;
        _picture.Children.Add(_frame);
        _picture.Children.Add(_crop);
        _crop.VideoW = Math.Max(16, info.Width);
        _crop.VideoH = Math.Max(16, info.Height);
        _crop.Active = edits.Cropped;
        if (edits.Cropped) _crop.Set(new Rect(edits.CropX, edits.CropY, edits.CropW, edits.CropH));
        _crop.Changed += ShowCrop;

        var stage = new Border
        {
            Background = Kit.Panel2, CornerRadius = new CornerRadius(8), Height = 420, Padding = new Thickness(10),
            // A Viewbox, so a picture turned on its side still fits.
            Child = new Viewbox { Child = _picture },
        };

        // ---- trim -----------------------------------------------------------------------
        _start = Timeline(edits.TrimStart);
        _end = Timeline(edits.TrimEnd > 0 ? edits.TrimEnd : _length);
        _start.ValueChanged += (_, _) => Trimmed(_start);
        _end.ValueChanged += (_, _) => Trimmed(_end);
        _settle.Tick += (_, _) => { _settle.Stop(); ShowFrame(_settleAt); };

        // ---- crop -----------------------------------------------------------------------
        _cropOn = Kit.Check("Crop", edits.Cropped);
        _cropOn.Click += (_, _) =>
        {
            _crop.Active = _cropOn.IsChecked == true;
            // The first time, the box starts a little inside the frame rather than nowhere.
            if (_crop.Active && _crop.Kept.Width <= 0) _crop.Fill();
            _crop.InvalidateVisual();
            ShowCrop();
        };
        double[] ratios = [0, 16.0 / 9, 9.0 / 16, 4.0 / 3, 1];
        var ratio = Kit.Choice(["Any shape", "16:9", "9:16", "4:3", "Square"], 0, i =>
        {
            _crop.Ratio = ratios[i];
            // A new shape starts again from the largest box of it.
            if (_crop.Active && _crop.Ratio > 0) _crop.Fill();
        }, 120);

        // ---- turn, flip, sound ----------------------------------------------------------
        _rotate = edits.Rotate;
        var left = Kit.Ghost("Turn left");
        left.Click += (_, _) => { _rotate = (_rotate + 270) % 360; ShowTurn(); };
        var right = Kit.Ghost("Turn right");
        right.Click += (_, _) => { _rotate = (_rotate + 90) % 360; ShowTurn(); };
        _flipH = Kit.Check("Flip left to right", edits.FlipH);
        _flipV = Kit.Check("Flip upside down", edits.FlipV);
        _flipH.Click += (_, _) => ShowTurn();
        _flipV.Click += (_, _) => ShowTurn();
        _mute = Kit.Check("Leave the sound out", edits.Mute);

        var use = new Button { Content = "Use these edits", IsDefault = true };
        use.Click += (_, _) => { Result = Collect(); DialogResult = true; };
        var cancel = Kit.Ghost("Cancel");
        cancel.IsCancel = true;
        var buttons = Kit.Inline(8, use, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        var picture = Kit.Stack(10, stage,
            Slot("Start", _start, _startText), Slot("End", _end, _endText), _kept);
        var controls = Kit.Stack(16,
            Kit.Stack(8, Kit.Caption("Crop"), Kit.Inline(10, _cropOn, ratio), _cropText,
                Kit.T("Drag the corners, or the box itself, on the picture.", 12, Kit.Faint, wrap: true)),
            Kit.Stack(8, Kit.Caption("Turn and flip"), Kit.Inline(8, left, right), _turnText, _flipH, _flipV),
            Kit.Stack(8, Kit.Caption("Sound"), _mute));

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        controls.Margin = new Thickness(20, 0, 0, 0);
        Grid.SetColumn(controls, 1);
        columns.Children.Add(picture);
        columns.Children.Add(controls);

        Content = new Border { Padding = new Thickness(18), Child = Kit.Stack(14, columns, buttons) };

        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
        Loaded += (_, _) =>
        {
            // A third of the way in, past the fade from black many videos start with, unless
            // the video is already trimmed, when it is where the trim starts.
            ShowFrame(edits.Trimmed ? _start.Value : _length / 3);
        };
        Closed += (_, _) => { _settle.Stop(); _grab?.Cancel(); };
        ShowTrim();
        ShowCrop();
        ShowTurn();
    }

    private Slider Timeline(double value) => new()
    {
        Minimum = 0, Maximum = _length, Value = Math.Clamp(value, 0, _length),
        SmallChange = 0.1, LargeChange = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center,
    };

    private static DockPanel Slot(string label, Slider slider, TextBlock value)
    {
        var row = new DockPanel();
        var name = Kit.T(label, 13, Kit.Dim);
        name.Width = 50;
        value.Width = 80;
        value.TextAlignment = TextAlignment.Right;
        DockPanel.SetDock(name, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(name);
        row.Children.Add(value);
        row.Children.Add(slider);
        return row;
    }

    private void Trimmed(Slider moved)
    {
        // The two ends never cross: the one not being moved is pushed along, a tenth of a second
        // apart, which is the shortest piece the plan keeps.
        if (!_pushing && _start.Value > _end.Value - 0.1)
        {
            _pushing = true;
            if (moved == _start) _end.Value = Math.Min(_length, _start.Value + 0.1);
            else _start.Value = Math.Max(0, _end.Value - 0.1);
            _pushing = false;
        }
        ShowTrim();
        _settleAt = moved.Value;
        _settle.Stop();
        _settle.Start();
    }

    private void ShowTrim()
    {
        _startText.Text = Fmt.Clock(_start.Value, true);
        _endText.Text = Fmt.Clock(_end.Value, true);
        _kept.Text = _start.Value < 0.05 && _end.Value > _length - 0.05
            ? "The whole video is kept. Move either end to trim it."
            : $"Keeps {Fmt.Clock(_end.Value - _start.Value, true)} of {Fmt.Clock(_length, true)}.";
    }

    private void ShowCrop()
    {
        var kept = _crop.Kept;
        _cropText.Text = _crop.Active && kept.Width > 0
            ? $"Keeps {Math.Round(kept.Width)} × {Math.Round(kept.Height)} of {_crop.VideoW} × {_crop.VideoH}."
            : "The whole picture is kept.";
    }

    private void ShowTurn()
    {
        // Turned first and flipped after, the order the encoder does it in, so the picture here
        // is the one that will come out.
        var turn = new TransformGroup();
        turn.Children.Add(new RotateTransform(_rotate));
        turn.Children.Add(new ScaleTransform(_flipH.IsChecked == true ? -1 : 1, _flipV.IsChecked == true ? -1 : 1));
        _picture.LayoutTransform = turn;
        _turnText.Text = _rotate == 0 ? "Not turned." : $"Turned {_rotate}° clockwise.";
    }

    private async void ShowFrame(double at)
    {
        _grab?.Cancel();
        var cancel = _grab = new CancellationTokenSource();
        try
        {
            var bytes = await Probe.Frame(_item.Info, at, 1280, 720, cancel.Token);
            if (cancel.IsCancellationRequested || bytes.Length == 0) return;
            _frame.Source = Kit.Picture(bytes);
        }
        catch (OperationCanceledException) { }
        // Without a picture the edits still work; the reason goes to the log.
        catch (Exception ex) { Log.Write("Edit picture: " + ex.Message); }
    }

    private Edits Collect()
    {
        var edits = new Edits
        {
            TrimStart = _start.Value < 0.05 ? 0 : Math.Round(_start.Value, 2),
            // Left at the end, the end stays "to the end" rather than a time, so nothing is cut
            // from a file whose length was read a hair short.
            TrimEnd = _end.Value > _length - 0.05 ? 0 : Math.Round(_end.Value, 2),
            Rotate = _rotate,
            FlipH = _flipH.IsChecked == true,
            FlipV = _flipV.IsChecked == true,
            Mute = _mute.IsChecked == true,
        };
        if (_crop.Active && _crop.Kept.Width > 0)
        {
            var kept = _crop.Kept;
            edits.CropX = (int)Math.Round(kept.X);
            edits.CropY = (int)Math.Round(kept.Y);
            edits.CropW = (int)Math.Round(kept.Width);
            edits.CropH = (int)Math.Round(kept.Height);
        }
        return edits;
    }
}
