using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Squeeze.Ui;

/// <summary>One of the window's pages. Its title is also its key: what Go and Kit.Navigate take.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>False: the window scrolls the page. True: the page has the whole space and scrolls itself.</summary>
    public virtual bool Fills => false;

    /// <summary>Each time the page is shown.</summary>
    public virtual void Shown() { }

    public virtual void Refresh() { }
}

/// <summary>A thin bar filled from the left.</summary>
public sealed class Meter : Grid
{
    private readonly Border _fill;

    public Meter(double height)
    {
        Height = height;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });
        var track = new Border { Background = Kit.Line, CornerRadius = new CornerRadius(height / 2) };
        SetColumnSpan(track, 2);
        Children.Add(track);
        _fill = new Border { Background = Kit.Accent, CornerRadius = new CornerRadius(height / 2) };
        Children.Add(_fill);
    }

    /// <summary>From 0 to 100; the colour is the accent unless another is given.</summary>
    public void Set(double percent, Brush? colour = null)
    {
        // Two shares of one width, so the bar needs no measuring of its own.
        percent = double.IsNaN(percent) ? 0 : Math.Clamp(percent, 0, 100);
        ColumnDefinitions[0].Width = new GridLength(percent, GridUnitType.Star);
        ColumnDefinitions[1].Width = new GridLength(100 - percent, GridUnitType.Star);
        _fill.Background = colour ?? Kit.Accent;
    }
}

/// <summary>Rows of text under headings, each row ruled off from the next.</summary>
public sealed class Table : Grid
{
    /// <summary>Columns as shares of the width.</summary>
    public Table(params (string Header, double Width)[] columns)
        : this(columns.Select(c => (c.Header, c.Width, false)).ToArray()) { }

    /// <summary>Columns whose width is a share of the whole, or a fixed number of pixels when the flag is true.</summary>
    public Table(params (string Header, double Width, bool Pixels)[] columns)
    {
        foreach (var (_, width, pixels) in columns)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, pixels ? GridUnitType.Pixel : GridUnitType.Star) });
        _headers = columns.Select(c => c.Header).ToArray();
        SetRows(Array.Empty<string[]>(), null, "");
    }

    private readonly string[] _headers;

    /// <summary>
    /// Replaces the rows. The colour of each cell is asked for by row and column, and is the
    /// ordinary text colour when there is no answer; with no rows the empty text stands in.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? colour, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // A header row only when some column has a heading.
        if (_headers.Any(h => h.Length > 0))
            AddRow(_headers.Select(h => Kit.T(h, 12, Kit.Faint, bold: true, wrap: true)).ToArray());
        if (rows.Count == 0)
        {
            var none = Kit.T(empty, 12.5, Kit.Dim, wrap: true);
            none.Margin = new Thickness(0, 6, 0, 6);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SetRow(none, RowDefinitions.Count - 1);
            SetColumnSpan(none, Math.Max(1, _headers.Length));
            Children.Add(none);
            return;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            int row = r;
            AddRow(rows[r].Take(_headers.Length).Select((text, c) => Kit.T(text, 12.5, colour?.Invoke(row, c) ?? Kit.Fg, wrap: true)).ToArray());
        }
    }

    private void AddRow(TextBlock[] cells)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int row = RowDefinitions.Count - 1;
        var rule = new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        SetRow(rule, row);
        SetColumnSpan(rule, Math.Max(1, _headers.Length));
        Children.Add(rule);
        for (int c = 0; c < cells.Length; c++)
        {
            cells[c].Margin = new Thickness(0, 6, 12, 6);
            SetRow(cells[c], row);
            SetColumn(cells[c], c);
            Children.Add(cells[c]);
        }
    }
}

/// <summary>One figure in large type, with what it is above it and a line of detail below.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _detail;

    public Stat(string caption, double size)
    {
        _value = Kit.T("", size, bold: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        Children.Add(Kit.Caption(caption));
        Children.Add(_value);
        Children.Add(_detail);
    }

    public void Set(string value, string detail, Brush? colour)
    {
        _value.Text = value;
        _value.Foreground = colour ?? Kit.Fg;
        _detail.Text = detail;
    }
}
