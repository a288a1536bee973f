using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Squeeze.Ui;

/// <summary>The crop editor: a rectangle with handles laid over the video, edited by hand.</summary>
/// Video coordinates are the rectangle's; <see cref="Kept"/> is filled in video pixels.
internal sealed class CropBox : FrameworkElement
{
    public int VideoW = 16, VideoH = 16;
    public Rect Kept;                 // kept window, video pixels, top-left origin
    public double Ratio;              // width/height the drags hold, 0 = free
    public bool Active;
    public event Action? Changed;

    private Point _from;              // where the drag started, video pixels
    private Rect _start;              // crop when it started
    private int _grab = -1;           // 0-3 corner, 4 inside, -1 nothing

    /// <summary>
    /// Only the width sets the scale, so the element is expected to have the video's aspect. Max(1,
    /// …) keeps a zero VideoW from dividing by zero.
    /// </summary>
    private double Scale => ActualWidth / Math.Max(1, VideoW);

    private Rect OnScreen => new(Kept.X * Scale, Kept.Y * Scale, Kept.Width * Scale, Kept.Height * Scale);

    public void Set(Rect kept)
    {
        Kept = kept;
        InvalidateVisual();
    }

    /// <summary>Put a box in the middle: the largest one of the ratio, or a little smaller than the frame when free.</summary>
    public void Fill()
    {
        double w = VideoW, h = VideoH;
        if (Ratio > 0)
        {
            // For a 1920×1080 frame with Ratio 1, w becomes 1080 and h stays 1080.
            if (w / h > Ratio) w = h * Ratio;
            else h = w / Ratio;
        }
        else
        { w *= 0.9; h *= 0.9; }
        Set(new Rect((VideoW - w) / 2, (VideoH - h) / 2, w, h));
        Changed?.Invoke();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // transparent body, so clicks on the dark part still reach the control
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (!Active || Kept.IsEmpty) return;
        var r = OnScreen;

        var dim = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        dc.DrawRectangle(dim, null, new Rect(0, 0, ActualWidth, Math.Max(0, r.Top)));
        dc.DrawRectangle(dim, null, new Rect(0, r.Bottom, ActualWidth, Math.Max(0, ActualHeight - r.Bottom)));
        dc.DrawRectangle(dim, null, new Rect(0, r.Top, Math.Max(0, r.Left), r.Height));
        dc.DrawRectangle(dim, null, new Rect(r.Right, r.Top, Math.Max(0, ActualWidth - r.Right), r.Height));

        var line = new Pen(Brushes.White, 1.5);
        dc.DrawRectangle(null, line, r);
        var thin = new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1);
        for (int i = 1; i < 3; i++)
        {
            dc.DrawLine(thin, new(r.Left + r.Width * i / 3, r.Top), new(r.Left + r.Width * i / 3, r.Bottom));
            dc.DrawLine(thin, new(r.Left, r.Top + r.Height * i / 3), new(r.Right, r.Top + r.Height * i / 3));
        }
        foreach (var c in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(c.X - 6, c.Y - 6, 12, 12));
    }

    // 0-3 corner (tl, tr, bl, br), 4 inside, -1 nothing
    private int Hit(Point p)
    {
        var r = OnScreen;
        var corners = new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight };
        for (int i = 0; i < 4; i++)
            if (Math.Abs(p.X - corners[i].X) <= 14 && Math.Abs(p.Y - corners[i].Y) <= 14) return i;
        return r.Contains(p) ? 4 : -1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!Active) return;
        _from = e.GetPosition(this);
        _grab = Hit(_from);
        _start = Kept;
        // The mouse is captured only for a real grab, so moves that leave the control still reach
        // it until the button is released.
        if (_grab >= 0) CaptureMouse();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _grab = -1;
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!Active) return;
        var p = e.GetPosition(this);
        if (_grab < 0)
        {
            Cursor = Hit(p) switch
            {
                0 or 3 => Cursors.SizeNWSE,
                1 or 2 => Cursors.SizeNESW,
                4 => Cursors.SizeAll,
                _ => Cursors.Arrow,
            };
            return;
        }
        // Deltas are measured from the drag start against _start, not step by step, so rounding
        // never builds up over a long drag.
        double dx = (p.X - _from.X) / Scale, dy = (p.Y - _from.Y) / Scale;
        Rect n;
        if (_grab == 4)
        {
            // This needs the box to be no larger than the frame, because Math.Clamp throws when
            // its maximum is below its minimum.
            n = new Rect(Math.Clamp(_start.X + dx, 0, VideoW - _start.Width),
                Math.Clamp(_start.Y + dy, 0, VideoH - _start.Height),
                _start.Width, _start.Height);
        }
        else
        {
            // the corner opposite the one being dragged stays put
            bool left = _grab is 0 or 2, top = _grab is 0 or 1;
            double fix_x = left ? _start.Right : _start.Left, fix_y = top ? _start.Bottom : _start.Top;
            // The moving corner stays on its own side of the fixed one, so a drag past it stops
            // there rather than turning the box over onto the far side.
            double mov_x = Math.Clamp((left ? _start.Left : _start.Right) + dx, left ? 0 : fix_x, left ? fix_x : VideoW);
            double mov_y = Math.Clamp((top ? _start.Top : _start.Bottom) + dy, top ? 0 : fix_y, top ? fix_y : VideoH);
            // The 32-pixel minimum applies before the ratio step, so one side can still end up
            // under 32.
            double w = Math.Max(32, Math.Abs(mov_x - fix_x));
            double h = Math.Max(32, Math.Abs(mov_y - fix_y));
            if (Ratio > 0)
            {
                // The side that is too long for the ratio gets shortened. For example, at Ratio
                // 16/9 with w=400 and h=100, w/h is 4, so w becomes about 177.8.
                if (w / h > Ratio) w = h * Ratio; else h = w / Ratio;
                // and it has to fit, from the fixed corner out to the frame's edge
                double max_w = left ? fix_x : VideoW - fix_x;
                double max_h = top ? fix_y : VideoH - fix_y;
                // Width is capped first and height second. Capping h only ever shrinks w further,
                // so after both steps the box fits both ways and keeps the ratio.
                if (w > max_w) { w = max_w; h = w / Ratio; }
                if (h > max_h) { h = max_h; w = h * Ratio; }
            }
            n = new Rect(left ? fix_x - w : fix_x, top ? fix_y - h : fix_y, w, h);
        }
        Kept = n;
        InvalidateVisual();
        Changed?.Invoke();
    }
}
