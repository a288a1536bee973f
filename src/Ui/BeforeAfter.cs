using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Squeeze.Ui;

/// <summary>
/// The before/after comparison: the original left of a draggable split and the result right
/// of it, with zoom and pan, or the two pictures whole next to each other.
/// </summary>
public sealed class BeforeAfter : FrameworkElement
{
    public event Action? ZoomChanged;

    private const double Gap = 6;

    private BitmapSource? _before;
    private BitmapSource? _after;

    public BeforeAfter()
    {
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.SizeWE;
        // Held only while shown: the event is static, so a closed window's pane would otherwise
        // be kept alive and redrawn on every theme change.
        Loaded += (_, _) => Kit.ThemeChanged += InvalidateVisual;
        Unloaded += (_, _) => Kit.ThemeChanged -= InvalidateVisual;
    }

    private double _split = 0.5;

    // ---- Zoom and pan -----------------------------------------------------------------

    // 0 means fit to the pane, which is also what a new picture opens on.
    private double _zoom;
    /// <summary>
    /// Pan centre as a fraction of the picture, with (0.5, 0.5) as the middle; Area clamps it on
    /// every draw.
    /// </summary>
    private Point _centre = new(0.5, 0.5);
    private bool _draggingSplit, _panning;
    private Point _grab;
    private Point _grabCentre;

    /// <summary>Draws the pane again.</summary>
    public void Redraw() => InvalidateVisual();

    // ---- Side by side -----------------------------------------------------------------

    // Two whole pictures next to each other, for comparing parts of the frame that are far
    // apart. They share one zoom and one pan, so the same place is looked at in both.
    private bool _sideBySide;

    /// <summary>
    /// Side by side, for comparing parts of the frame which are far apart. The splitter is
    /// hidden, which is the whole of the change: the same two pictures, shown next to each
    /// other instead of split.
    /// </summary>
    public bool SideBySide
    {
        get => _sideBySide;
        set
        {
            _sideBySide = value;
            InvalidateVisual();
            ZoomChanged?.Invoke();
        }
    }

    /// <summary>
    /// One picture's width - the pane itself when the knob is in use, half of it when the two
    /// are side by side. Everything that fits and pans a picture works within this, so side by
    /// side does not need a second copy of any of it.
    /// </summary>
    private double ViewW => _sideBySide ? Math.Max(10, (ActualWidth - Gap) / 2) : ActualWidth;

    public void Set(BitmapSource? before, BitmapSource? after, bool keepView)
    {
        _before = before;
        _after = after;
        if (!keepView) { _zoom = 0; _centre = new(0.5, 0.5); _split = 0.5; }
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    /// <summary>
    /// Replaces only the result. The original, the view, the split point and any zoom are kept.
    /// </summary>
    public void SetAfter(BitmapSource? after)
    {
        _after = after;
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    /// <summary>
    /// The picture that decides the pan area - the result when there is one, the original
    /// when there is not.
    /// </summary>
    private Size Native => _after is null
        ? _before is null ? new Size(1, 1) : new Size(_before.PixelWidth, _before.PixelHeight)
        : new Size(_after.PixelWidth, _after.PixelHeight);

    /// <summary>
    /// Only the horizontal DPI scale is used, for both axes.
    /// </summary>
    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>
    /// Zoom that fits the whole picture into the pane - what the window opens on, since a
    /// new preview is not expected to be zoomed in to.
    /// </summary>
    private double FitZoom
    {
        get
        {
            var n = Native;
            // 24 leaves a 12-unit margin each side. Bitmap pixels are compared in device pixels,
            // so the pane size is multiplied by the DPI scale.
            var w = Math.Max(10, ViewW - 24) * DpiScale;
            var h = Math.Max(10, ActualHeight - 24) * DpiScale;
            return Math.Min(w / n.Width, h / n.Height);
        }
    }

    /// <summary>
    /// The zoom in use: the level set, or when fitting, the fit - but never past 100%, since
    /// blowing a small picture up to fill the pane only makes it blurrier.
    /// </summary>
    public double Zoom => _zoom <= 0 ? Math.Min(1, FitZoom) : _zoom;

    /// <summary>True while the whole picture is being shown with nothing cropped out.</summary>
    public bool IsFit => _zoom <= 0;

    /// <summary>
    /// Zoom to an explicit level, 0 being fit to the pane, which also centres the picture again.
    /// </summary>
    public void ZoomTo(double zoom)
    {
        // Zero or below means fit. Any other value is held to 2%..1600%, the same upper bound the
        // wheel uses.
        _zoom = zoom <= 0 ? 0 : Math.Clamp(zoom, 0.02, 16);
        if (_zoom <= 0) _centre = new(0.5, 0.5);
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    /// <summary>
    /// Where the picture is drawn. Panning keeps the picture on the pane rather than leaving
    /// it floating free - an axis the picture already fits on never moves at all.
    /// </summary>
    private Rect Area()
    {
        var n = Native;
        // Zoom is in device pixels per picture pixel. Dividing by the DPI scale gives layout
        // units, so 100% at 150% scaling shows one pixel per device pixel.
        var per = Zoom / DpiScale;
        var w = n.Width * per;
        var h = n.Height * per;

        // The centre is clamped so that the picture's edge never comes inside the pane. Example: w
        // = 2000 in a 500 pane keeps cx between 0.125 and 0.875.
        var cx = w <= ViewW ? 0.5 : Math.Clamp(_centre.X, ViewW / 2 / w, 1 - ViewW / 2 / w);
        var cy = h <= ActualHeight ? 0.5 : Math.Clamp(_centre.Y, ActualHeight / 2 / h, 1 - ActualHeight / 2 / h);
        // The clamped centre is written back, so a later pan starts from where the picture really
        // is.
        _centre = new(cx, cy);

        // Rounding to whole units keeps the picture's edges from being drawn between pixels.
        return new(Math.Round(ViewW / 2 - cx * w), Math.Round(ActualHeight / 2 - cy * h), w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Kit.Panel2, null, new(0, 0, ActualWidth, ActualHeight));
        if (_before is null && _after is null) return;

        var a = Area();

        // A checkerboard behind the picture, so an output that keeps its alpha is plainly seen
        // to be transparent rather than just being drawn over black.
        var light = Kit.IsDark ? Color.FromRgb(58, 56, 54) : Color.FromRgb(255, 255, 255);
        var dark = Kit.IsDark ? Color.FromRgb(42, 40, 38) : Color.FromRgb(221, 218, 214);
        var check = new DrawingGroup();
        check.Children.Add(new GeometryDrawing(new SolidColorBrush(light), null, new RectangleGeometry(new(0, 0, 16, 16))));
        check.Children.Add(new GeometryDrawing(new SolidColorBrush(dark), null, new GeometryGroup
        {
            Children = [new RectangleGeometry(new(0, 0, 8, 8)), new RectangleGeometry(new(8, 8, 8, 8))],
        }));
        var back = new DrawingBrush(check) { TileMode = TileMode.Tile, Viewport = new(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };

        // Nearest-neighbour at 100% and beyond, so single pixels stay sharp when inspected;
        // Fant below it, for a smooth downscale.
        RenderOptions.SetBitmapScalingMode(this, Zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);

        if (_sideBySide)
        {
            // One picture either side, the same size and in the same place in each pane, so
            // looking at the same point means reading straight along. No splitter and no
            // knob - there is nothing to drag between two whole pictures.
            for (var side = 0; side < 2; side++)
            {
                var inPane = new Rect(side * (ViewW + Gap), 0, ViewW, ActualHeight);
                // Both pictures share one Area, moved by the pane's offset, so one zoom and pan
                // shows the same spot in each.
                var pic = new Rect(a.X + inPane.X, a.Y, a.Width, a.Height);
                dc.PushClip(new RectangleGeometry(inPane));
                var src = side == 0 ? _before : _after;
                if (src is not null) dc.DrawImage(src, pic);
                dc.Pop();
                Label(dc, side == 0 ? "Original" : "Result", new(inPane.X + 10, 10), true);
            }
            return;
        }

        // Only the part of the picture inside the pane gets the checkerboard, and the split is
        // kept within it.
        var visible = Rect.Intersect(a, new(0, 0, ActualWidth, ActualHeight));
        if (visible.IsEmpty) return;
        dc.DrawRectangle(back, null, visible);

        // Clamped so the line and knob stay on screen when the split point is panned out of view.
        var splitX = Math.Clamp(a.X + a.Width * _split, visible.Left, visible.Right);

        if (_before is not null)
        {
            dc.PushClip(new RectangleGeometry(new Rect(visible.Left, visible.Top, Math.Max(0, splitX - visible.Left), visible.Height)));
            dc.DrawImage(_before, a);
            dc.Pop();
        }
        if (_after is not null)
        {
            dc.PushClip(new RectangleGeometry(new Rect(splitX, visible.Top, Math.Max(0, visible.Right - splitX), visible.Height)));
            dc.DrawImage(_after, a);
            dc.Pop();
        }

        var line = new Pen(Brushes.White, 2);
        var shadow = new Pen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 4);
        dc.DrawLine(shadow, new(splitX, visible.Top), new(splitX, visible.Bottom));
        dc.DrawLine(line, new(splitX, visible.Top), new(splitX, visible.Bottom));

        var knob = new Point(splitX, (visible.Top + visible.Bottom) / 2);
        dc.DrawEllipse(Kit.Accent, new(Brushes.White, 2), knob, 13, 13);

        // A left and a right chevron on the knob, to show it is dragged sideways.
        var arrows = new FormattedText("\uE76B   \uE76C", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe MDL2 Assets"), 8, Brushes.White, DpiScale);
        dc.DrawText(arrows, new(knob.X - arrows.Width / 2, knob.Y - arrows.Height / 2));

        // A label is shown only when more than 80 units of its side are visible, so it is not
        // drawn across the line.
        Label(dc, "Original", new(Math.Max(visible.Left, 0) + 10, visible.Top + 10), splitX - visible.Left > 80);
        var afterLabel = Text("Result");
        Label(dc, "Result", new(visible.Right - afterLabel.Width - 26, visible.Top + 10), visible.Right - splitX > 80);
    }

    private FormattedText Text(string s) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), 11.5, Brushes.White, DpiScale);

    private void Label(DrawingContext dc, string s, Point at, bool show)
    {
        if (!show) return;
        var t = Text(s);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null,
            new(at.X, at.Y, t.Width + 16, t.Height + 6), 4, 4);
        dc.DrawText(t, new(at.X + 8, at.Y + 3));
    }

    /// <summary>
    /// A point translated into the picture being worked on - unchanged everywhere except the
    /// right hand pane of a side by side view, which starts one pane and the gap along.
    /// </summary>
    private Point InPane(Point p) => _sideBySide && p.X > ViewW + Gap / 2
        ? new(p.X - ViewW - Gap, p.Y)
        : p;

    private bool NearSplit(Point p)
    {
        if (_sideBySide) return false; // two whole pictures - there is no boundary between them to drag
        var a = Area();
        return Math.Abs(p.X - (a.X + a.Width * _split)) <= 14;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = InPane(e.GetPosition(this));
        var a = Area();
        if (_draggingSplit)
        {
            // The split is a fraction of the picture's width, so it stays on the same picture
            // pixel through zoom and pan.
            _split = Math.Clamp((p.X - a.X) / a.Width, 0, 1);
            InvalidateVisual();
        }
        else if (_panning)
        {
            // Dragging moves the picture with the pointer: the centre moves the other way, by the
            // drag as a fraction of the picture's size. The drag is measured on the whole control,
            // so crossing into the other pane of a side by side view does not jump.
            var at = e.GetPosition(this);
            _centre = new(_grabCentre.X - (at.X - _grab.X) / a.Width,
                          _grabCentre.Y - (at.Y - _grab.Y) / a.Height);
            InvalidateVisual();
        }
        else
        {
            Cursor = NearSplit(p) ? Cursors.SizeWE
                : a.Width > ViewW || a.Height > ActualHeight ? Cursors.ScrollAll
                : _sideBySide ? null : Cursors.SizeWE;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = InPane(e.GetPosition(this));
        var a = Area();
        var pannable = a.Width > ViewW || a.Height > ActualHeight;
        // Nothing to grab when the two pictures are shown whole in panes of their own.
        if (_sideBySide && !pannable) return;

        // When the picture fits, any click moves the split straight to the pointer; panning is
        // only possible when it overflows.
        if (NearSplit(p) || !pannable)
        {
            _draggingSplit = true;
            _split = Math.Clamp((p.X - a.X) / a.Width, 0, 1);
            InvalidateVisual();
        }
        else
        {
            _panning = true;
            _grab = e.GetPosition(this);
            _grabCentre = _centre;
        }
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _draggingSplit = _panning = false;
        ReleaseMouseCapture();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = InPane(e.GetPosition(this));
        var before = Area();
        // The point under the pointer is taken as a fraction of the picture before zooming, so it
        // can be held in place afterwards.
        var nx = (p.X - before.X) / before.Width;
        var ny = (p.Y - before.Y) / before.Height;

        // The lower bound can reach the fit but never less than 5%. Each step is 1.25 in and 0.8
        // out, so one in and one out come back to the same zoom.
        var z = Math.Clamp(Zoom * (e.Delta > 0 ? 1.25 : 0.8), Math.Min(Math.Min(1, FitZoom), 0.05), 16);
        // Landing within 0.1% of the fit snaps to fit mode, so small rounding errors do not leave
        // a zoom that is fit in all but name.
        _zoom = z <= Math.Min(1, FitZoom) * 1.001 ? 0 : z;

        var n = Native;
        var w = n.Width * Zoom / DpiScale;
        var h = n.Height * Zoom / DpiScale;
        // The centre is solved so that the same picture point stays under the pointer at the new
        // size. Area clamps it later.
        _centre = _zoom <= 0
            ? new(0.5, 0.5)
            : new(nx + (ViewW / 2 - p.X) / w, ny + (ActualHeight / 2 - p.Y) / h);

        InvalidateVisual();
        ZoomChanged?.Invoke();
        e.Handled = true;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        InvalidateVisual();
        // Fit zoom depends on the pane size, so listeners are told when it changes.
        ZoomChanged?.Invoke();
    }
}
