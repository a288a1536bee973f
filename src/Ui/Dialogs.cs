using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>A question with one way on and a way back.</summary>
public static class Dialog
{
    /// <summary>True when the person pressed <paramref name="ok"/>.</summary>
    public static bool Confirm(Window? owner, string title, string text, string ok)
    {
        var window = Make(owner, 480);
        var yes = new Button { Content = ok, IsDefault = true };
        yes.Click += (_, _) => window.DialogResult = true;
        var no = Kit.Ghost("Cancel");
        no.IsCancel = true;
        window.Content = Body(title, Kit.T(text, 13.5, Kit.Dim, wrap: true), yes, no);
        return window.ShowDialog() == true;
    }

    /// <summary>A small window in Squeeze's colours, centred on the one it was opened from.</summary>
    internal static Window Make(Window? owner, double width)
    {
        var window = new Window
        {
            Title = "Squeeze",
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Background = Kit.Bg,
            Foreground = Kit.Fg,
            FontFamily = new FontFamily("Segoe UI"),
            UseLayoutRounding = true,
            // A window that has never been shown cannot own another.
            Owner = owner is { IsVisible: true } ? owner : null,
        };
        window.ShowInTaskbar = window.Owner == null;
        window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        window.SourceInitialized += (_, _) => MainWindow.TitleBar(window);
        return window;
    }

    /// <summary>The heading, what the dialog says, and its buttons along the bottom on the right.</summary>
    internal static Border Body(string title, UIElement content, params Button[] buttons)
    {
        var row = Kit.Inline(8, buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 8, 0, 0);
        return new Border { Padding = new Thickness(22, 18, 22, 18), Child = Kit.Stack(12, Kit.T(title, 16, bold: true, wrap: true), content, row) };
    }
}

/// <summary>Asks for a name, or any one line of text.</summary>
public static class NameDialog
{
    /// <summary>
    /// The trimmed text, or null when cancelled. Whatever <paramref name="check"/> says of the
    /// text shows under the box as it is typed; it warns and does not stop anything, since the
    /// callers check again. Only an empty box cannot be saved.
    /// </summary>
    public static string? Ask(Window? owner, string title, string prompt, string initial, string ok, Func<string, string?> check)
    {
        var window = Dialog.Make(owner, 480);
        var box = new TextBox { Text = initial, FontSize = 14 };
        var note = Kit.T("", 12.5, Kit.Watch, wrap: true);
        var save = new Button { Content = ok, IsDefault = true };
        save.Click += (_, _) => window.DialogResult = true;
        var cancel = Kit.Ghost("Cancel");
        cancel.IsCancel = true;

        void Checked()
        {
            var text = box.Text.Trim();
            note.Text = text.Length == 0 ? "" : check(text) ?? "";
            note.Visibility = note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            save.IsEnabled = text.Length > 0;
        }
        box.TextChanged += (_, _) => Checked();
        Checked();

        window.Content = Dialog.Body(title, Kit.Stack(8, Kit.T(prompt, 13, Kit.Dim, wrap: true), box, note), save, cancel);
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }
}

/// <summary>What to do when the result's name is already taken in its folder.</summary>
public static class ExistsDialog
{
    /// <summary>Add a number, skip or replace, and whether the same goes for the rest of the queue.</summary>
    public static (ExistsKind, bool) Ask(Window? owner, string path)
    {
        var window = Dialog.Make(owner, 560);
        var rest = Kit.Check("Do the same for the rest of the queue", false);
        // Closing the window is taken as "skip", the one answer that writes nothing, and for this
        // video only.
        (ExistsKind, bool) answer = (ExistsKind.Skip, false);

        Button Choice(Button button, ExistsKind kind)
        {
            button.Click += (_, _) => { answer = (kind, rest.IsChecked == true); window.DialogResult = true; };
            return button;
        }

        window.Content = Dialog.Body("The name is taken",
            Kit.Stack(10,
                Kit.T($"There is already a file called {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}.", 13.5, wrap: true),
                Kit.T("A number can be added to the new file's name, this video can be left out, or the file that is there can go to the Recycle Bin to make way for the new one.", 13, Kit.Dim, wrap: true),
                rest),
            Choice(new Button { Content = "Add a number", IsDefault = true }, ExistsKind.AddNumber),
            Choice(Kit.Ghost("Skip this video"), ExistsKind.Skip),
            Choice(Kit.Ghost("Replace it"), ExistsKind.Replace));
        window.ShowDialog();
        return answer;
    }
}

/// <summary>What became of each video when a queue ends.</summary>
public static class SummaryDialog
{
    public static void Show(Window? owner, List<ItemResult> results, bool licenceEnded)
    {
        var window = Dialog.Make(owner, 640);
        var videos = new List<UIElement>();
        if (licenceEnded)
            videos.Add(Kit.T("The trial ended while the queue was running, so the videos still waiting were not started. They are still in the list, untouched, for when a licence key is entered.", 13.5, Kit.Watch, wrap: true));

        foreach (var r in results)
        {
            var (line, tone) = r.Verdict switch
            {
                Verdict.Done => ($"{Fmt.Size(r.Before)}  →  {Fmt.Size(r.After)}  ({Fmt.Change(r.Before, r.After)}, {Fmt.Size(r.Saved)} saved)  in {Fmt.Duration(r.Took)}"
                                 + (r.TargetMissed ? "  ·  over the target size" : ""), r.TargetMissed ? Kit.Watch : Kit.Good),
                Verdict.Kept => ($"Original kept ({Fmt.Size(r.Before)}): {r.Reason}", Kit.Watch),
                _ => ($"Not done: {r.Reason}", Kit.Bad),
            };
            var lines = new List<UIElement> { Kit.T(r.Item.Name, 13.5, bold: true, wrap: true), Kit.T(line, 13, tone, wrap: true) };
            if (r.ReplacedOriginal) lines.Add(Kit.T("The original went to the Recycle Bin.", 12.5, Kit.Dim, wrap: true));
            if (r.Output.Length > 0) lines.Add(Kit.T(r.Output, 12, Kit.Faint, wrap: true));
            lines.AddRange(r.Notes.Select(note => Kit.T("•  " + note, 12.5, Kit.Dim, wrap: true)));
            videos.Add(Kit.Stack(2, lines.ToArray()));
        }

        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true };
        var scroll = new ScrollViewer { Content = Kit.Stack(14, videos.ToArray()), MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Content = Dialog.Body(licenceEnded ? "The trial has ended" : "The queue has ended", scroll, close);
        window.ShowDialog();
    }
}
