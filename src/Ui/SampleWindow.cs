using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Squeeze.Core;

namespace Squeeze.Ui;

/// <summary>
/// Streams raw BGRA frames from an ffmpeg pipe. The reader owns the stream.
/// </summary>
internal sealed class FramePipe : IDisposable
{
	private readonly Process _p;
	private readonly Stream _s;

	public readonly int Width, Height;
	public int FrameBytes => Width * Height * 4;

	public FramePipe(string file, double from, double seconds, string filters,
		int width, int height, int frames = 0)
	{
		(Width, Height) = (width, height);

		// Seek before the input, then keep only the video and turn it into raw BGRA.
		List<string> a = ["-v", "error", "-nostdin"];
		// Seeks under half a millisecond are dropped; the value is always written with a dot,
		// whatever the machine's culture.
		if (from > .0005) a.AddRange(["-ss", from.ToString("0.###", CultureInfo.InvariantCulture)]);
		a.AddRange(["-i", file]);
		if (seconds > 0) a.AddRange(["-t", seconds.ToString("0.###", CultureInfo.InvariantCulture)]);
		if (frames > 0) a.AddRange(["-frames:v", frames.ToString(CultureInfo.InvariantCulture)]);
		a.AddRange(["-map", "0:v:0",
			"-vf", filters + (filters.Length > 0 ? "," : "") + "format=bgra",
			"-f", "rawvideo", "-pix_fmt", "bgra", "-"]);

		_p = Proc.Start(Paths.Ffmpeg, a, false, true);
		// ffmpeg gets nothing on stdin, so closing it at once keeps it from waiting on input.
		_p.StandardInput.Close();
		// Standard error has to be drained or ffmpeg could block once that pipe buffer fills; its
		// text is discarded.
		_p.ErrorDataReceived += (_, _) => { };
		_p.BeginErrorReadLine();
		_s = _p.StandardOutput.BaseStream;
	}

	/// <summary>Fill the buffer with the next frame; false at the end.</summary>
	public bool Read(byte[] into)
	{
		int got = 0;
		int need = FrameBytes;
		try
		{
			while (got < need)
			{
				int n = _s.Read(into, got, need - got);
				// A short or closed stream leaves a partial frame in the buffer, and it is
				// reported as the end.
				if (n <= 0) return false;
				got += n;
			}
		}
		catch (Exception e) when (e is IOException or ObjectDisposedException) { return false; }
		return true;
	}

	public void Dispose()
	{
		// The process is killed first so a pipe still being written cannot hold the stream open
		// while it is disposed.
		Proc.Kill(_p);
		try { _s.Dispose(); } catch (IOException) { }
		_p.Dispose();
	}
}

/// <summary>
/// Sample a few seconds of a chosen spot at the settings we will really use:
/// encode that part and put it and the original back to back.
///
/// Why: what the settings do to your picture and how big the result will be
/// show up on this one screen, on a part you chose, instead of after the whole
/// video has been encoded.
/// </summary>
public sealed class SampleWindow : Window
{
	private readonly Item _item;
	private readonly Recipe _recipe;
	private Plan _plan;
	private readonly BeforeAfter _view = new();
	private readonly Slider _spot = new() { Minimum = 0, IsMoveToPointEnabled = true, SmallChange = 1, LargeChange = 10 };
	private readonly TextBlock _spotText = Kit.T("", 12.5, Kit.Dim, false, false), _status = Kit.T("", 13, null, false, true), _projected = Kit.T("", 15, null, true, true), _detail = Kit.T("", 12.5, Kit.Dim, false, true);
	private readonly TextBlock _zoomText = Kit.T("", 12, Kit.Faint, false, false);
	private readonly Button _play = Kit.Ghost("Pause"), _again = new() { Content = "Sample from here" };
	private readonly Meter _meter = new(6);
	private readonly TaskCompletionSource _ready = new();
	public Task Ready => _ready.Task;

	/// <summary>The bitrate the sample came out at.</summary>
	public long SampleBitrate { get; private set; }

	/// <summary>What this sample says the whole video will come to.</summary>
	public long ProjectedBytes { get; private set; }

	/// <summary>The encoded sample, while the window is open.</summary>
	public string? SampleFile => _file;

	/// <summary>Seconds into the spot this piece starts at.</summary>
	public double SampleAt { get; private set; }

	public SampleWindow(Window? owner, Item item)
	{
		_item = item;
		// A copy, so changes made here do not touch the session's recipe.
		_recipe = Session.RecipeFor(item).Clone();
		_plan = Plan.Make(item.Info, _recipe, item.Edits, item.MeasuredFor(_recipe));
		// A stored value outside 2 to 20 seconds is clamped into that range.
		_seconds = Math.Clamp(Session.Data.LoadSettings().SampleSeconds, 2, 20);

		Title = "Squeeze: sample of " + item.Name;
		// Centre on whichever window we were opened from: there may be more than one
		// open at a time, and the main one is not necessarily in front.
		Owner = owner != null && owner.IsVisible ? owner : null;
		WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
		Width = Math.Min(1500, SystemParameters.WorkArea.Width - 40);
		Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
		MinWidth = 900; MinHeight = 560;
		Background = Kit.Bg; FontFamily = new FontFamily("Segoe UI");
		UseLayoutRounding = true;

		_spot.Minimum = _plan.Start;
		// The spot may start no later than the sample length before the end, and never before the
		// start; a clip shorter than the sample pins it to the start.
		_spot.Maximum = Math.Max(_plan.Start, _plan.Start + _plan.Duration - Math.Min(_seconds, _plan.Duration));
		// Starts 30% of the way into the range where a spot can begin.
		_spot.Value = _plan.Start + (_spot.Maximum - _plan.Start) * .3;
		_spot.ValueChanged += (_, _) => ShowSpot();
		_again.Click += (_, _) => Encode();

		var mode = Kit.Choice(["3 seconds", "5 seconds", "10 seconds"],
			_seconds <= 3 ? 0 : _seconds <= 5 ? 1 : 2,
			i =>
			{
				_seconds = new[] { 3.0, 5, 10 }[i];
				var s = Session.Data.LoadSettings(); s.SampleSeconds = _seconds; Session.Data.SaveSettings(s);
				_spot.Maximum = Math.Max(_plan.Start, _plan.Start + _plan.Duration - Math.Min(_seconds, _plan.Duration));
				ShowSpot();
			}, 120);

		// Side by side is how you see what it changed; the divider is how you see
		// whether anything is off, so you can switch between them as you watch.
		// Zoom is shared between them.
		var view = Kit.Pills([("Side by side", 1), ("Divider", 0)], 1, v => _view.SideBySide = v == 1);
		_view.SideBySide = true;
		var zoom = Kit.Pills([("Fit", 0), ("100%", 1), ("200%", 2)], 0, v => _view.ZoomTo(v));
		_view.ZoomChanged += () =>
		{
			_zoomText.Text = _view.IsFit ? ""
				: $"{_view.Zoom * 100:0}%" + (_scaled && !_paused ? " of the playback picture; pause for exact pixels" : "");
		};
		_play.Click += (_, _) => SetPaused(!_paused);
		_play.MinWidth = 84;

		// The spot picker on one row, with the seconds and the button on the right.
		var shotRow = new DockPanel();
		var when = Kit.Inline(10, _spotText, mode, _again);
		DockPanel.SetDock(when, Dock.Right); when.Margin = new Thickness(14, 0, 0, 0);
		shotRow.Children.Add(when);
		shotRow.Children.Add(_spot); _spot.VerticalAlignment = VerticalAlignment.Center;
		var spot = Kit.Stack(10, Kit.T("Choose a spot, a hard one if you can (movement, detail, dark scenes), and judge the result before spending the time on the whole video.", 13, Kit.Dim, false, true), shotRow);

		var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
		var modes = Kit.Inline(12, _zoomText, zoom, view, _play);
		DockPanel.SetDock(modes, Dock.Right);
		foot.Children.Add(modes);
		foot.Children.Add(Kit.Stack(3, _projected, _detail, _status, _meter));
		_meter.Margin = new Thickness(0, 4, 20, 0);

		var page = new DockPanel();
		DockPanel.SetDock(spot, Dock.Top); DockPanel.SetDock(foot, Dock.Bottom);
		spot.Margin = new Thickness(0, 0, 0, 12);
		page.Children.Add(spot); page.Children.Add(foot);
		page.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _view });
		Content = new Border { Background = Kit.Bg, Padding = new Thickness(18), Child = page };

		// The dark title bar only attaches once a real HWND exists. Closed stops
		// the player and removes the sample file, whoever closed the window.
		SourceInitialized += (_, _) => MainWindow.TitleBar(this);
		Loaded += (_, _) => { ShowSpot(); Encode(); };
		Closed += (_, _) => Shut();
	}

	// ---- sampling --------------------------------------------------------------

	private double _seconds;
	private string? _file;
	private CancellationTokenSource? _encoding;
	private Thread? _player;
	private volatile bool _stop, _paused;
	private volatile int _frame;
	private WriteableBitmap? _before, _after;
	private int _showW, _showH;
	private bool _scaled;

	private void ShowSpot()
	{
		_spotText.Text = Fmt.Clock(_spot.Value, false) + " to " + Fmt.Clock(_spot.Value + Math.Min(_seconds, _plan.Duration), false);
	}

	private void SetPaused(bool paused)
	{
		_paused = paused;
		_play.Content = paused ? "Play" : "Pause";
		// A scaled picture paused is stepped up to the native frame, so a pause
		// judges the file rather than the player; unpausing gets the fast one back.
		if (paused && _scaled) _ = ShowExact(_frame);
		else if (!paused && _before != null) _view.Set(_before, _after!, true);
		_view.Redraw();
	}

	private void StopPlayer()
	{
		_stop = true;
		// Waits at most 3 s; a player stuck in a read is left to end on its own, since it is a
		// background thread and its pipes are killed on dispose.
		_player?.Join(3000);
		_player = null;
		// Reset so the next player does not see the old stop and quit at once.
		_stop = false;
	}

	private void Shut()
	{
		_encoding?.Cancel();
		StopPlayer();
		try { if (_file != null && File.Exists(_file)) File.Delete(_file); } catch (IOException) { }
		// Anyone awaiting Ready is released even if the window closes before an encode has
		// finished.
		_ready.TrySetResult();
	}

	private async void Encode()
	{
		if (!Session.Allowed()) { Close(); return; }
		_encoding?.Cancel();
		var cts = _encoding = new CancellationTokenSource();
		StopPlayer();
		_again.IsEnabled = false;
		_meter.Visibility = Visibility.Visible;
		_meter.Set(0, null);
		_status.Text = "Encoding the sample…"; _status.Foreground = Kit.Dim;
		// A clean sample before this one may have collapsed the line.
		_status.Visibility = Visibility.Visible;
		double at = _spot.Value;
		double seconds = Math.Min(_seconds, _plan.Duration);

		try
		{
			// Plan again from the recipe as it is now.
			_plan = Plan.Make(_item.Info, _recipe, _item.Edits, _item.MeasuredFor(_recipe));
			if (_plan.Problem != null) { _status.Text = _plan.Problem; _status.Foreground = Kit.Bad; return; }
			if (_plan.AlreadySmall)
			{
				_status.Text = _plan.Notes[0]; _status.Foreground = Kit.Watch;
				_projected.Text = "Nothing to sample"; _detail.Text = "";
				return;
			}
			(string? file, long rate, string note) = await Task.Run(() => Runner.Sample(_plan, at, seconds, cts.Token,
				f => Dispatcher.BeginInvoke(() => _meter.Set(f * 100, null))), cts.Token);
			// A newer run has taken over; its file is not this one, so this one is removed and the
			// newer run's state is left alone.
			if (cts.IsCancellationRequested) { if (file != null) File.Delete(file); return; }
			if (file == null) { _status.Text = "The sample could not be made. " + note; _status.Foreground = Kit.Bad; return; }

			// The previous sample is only removed once the new one exists, so a failed run leaves
			// the old one playing and available.
			try { if (_file != null && File.Exists(_file)) File.Delete(_file); } catch (IOException) { }
			_file = file; SampleAt = at; SampleBitrate = rate;
			ShowNumbers(rate, seconds);
			StartPlayer(at, seconds);
		}
		catch (OperationCanceledException) { }
		catch (Exception e)
		{
			Log.Write("Sample: " + e);
			_status.Text = "The sample could not be made: " + e.Message; _status.Foreground = Kit.Bad;
		}
		finally
		{
			// Only the run that is still current may take the controls back: an
			// older one being superseded here would unlock the newer one early.
			if (ReferenceEquals(_encoding, cts)) { _again.IsEnabled = true; _meter.Visibility = Visibility.Hidden; _ready.TrySetResult(); }
		}
	}

	private void ShowNumbers(long rate, double seconds)
	{
		MediaInfo info = _item.Info;
		// The plan may cover only part of the file, so the original size is scaled by that share:
		// 60 s of a 120 s, 400 MB file counts as 200 MB. The .1 floor keeps a zero duration from
		// dividing.
		double frac = _plan.Duration / Math.Max(.1, info.Duration);
		long before = (long)(info.Bytes * frac);

		if (_plan.FixedSize)
		{
			// For a fixed size the plan already knows the result; the sample shows
			// what its picture looks like.
			ProjectedBytes = _plan.PredictedBytes;
			_projected.Text = _plan.Impossible ? "Projected final size: about " + Fmt.Mb(_plan.PredictedBytes) + ", the smallest sensible result"
				: _plan.SoftLimit ? "Projected final size: about " + Fmt.Mb(_plan.PredictedBytes)
				: "Projected final size: just under " + Fmt.Mb(_plan.LimitBytes);
			_detail.Text = $"The whole video gets {Fmt.Rate(_plan.VideoBitrate)} for its picture at {_plan.Width} × {_plan.Height}; this is what that looks like here. Original: {Fmt.Size(before)}.";
		}
		else
		{
			// The sample's bitrate in bits per second times the planned seconds, divided by 8,
			// gives bytes: 2,000,000 bps over 60 s is 15 MB, before audio and overhead are added.
			ProjectedBytes = (long)(rate * _plan.Duration / 8) + _plan.AudioBytes + _plan.OverheadBytes;
			_projected.Text = $"Projected final size: about {Fmt.Mb(ProjectedBytes)}  ({Fmt.Change(before, ProjectedBytes)})";
			_detail.Text = $"If the whole video is like these {seconds:0.#} seconds, which came out at {Fmt.Rate(rate)}. Calmer parts take less, busier parts more. Original: {Fmt.Size(before)}, {_plan.Width} × {_plan.Height}.";
			_projected.Foreground = ProjectedBytes >= before ? Kit.Watch : Kit.Fg;
		}
		_status.Text = string.Join(" ", _plan.Notes);
		_status.Foreground = Kit.Watch;
		_status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The picture is played no larger than about 1080p, scaled by ffmpeg, so
	/// that playback keeps up however large the video is; when it is paused, the
	/// current frame is redone at full size from the files.
	/// </summary>
	private void DisplaySize()
	{
		_showW = _plan.Width; _showH = _plan.Height;
		// The cap is 1920 × 1088 pixels, with 5% slack so sizes just over it still play unscaled.
		double px = (double)_showW * _showH, cap = 1920.0 * 1088.0;
		_scaled = px > cap * 1.05;
		if (_scaled)
		{
			// Scaling both sides by the square root keeps the aspect ratio and brings the pixel
			// count to the cap: 3840 × 2160 gives k ≈ 0.502, so 1928 × 1084.
			double k = Math.Sqrt(cap / px);
			// Whole, even numbers, so ffmpeg never rounds itself into a size that
			// no longer matches the buffers.
			_showW = Math.Max(2, (int)(_showW * k) / 2 * 2);
			_showH = Math.Max(2, (int)(_showH * k) / 2 * 2);
		}
	}

	private void StartPlayer(double at, double seconds)
	{
		DisplaySize();
		_before = new WriteableBitmap(_showW, _showH, 96, 96, PixelFormats.Bgra32, null);
		_after = new WriteableBitmap(_showW, _showH, 96, 96, PixelFormats.Bgra32, null);
		_view.Set(_before, _after, false);
		_paused = false;
		_play.Content = "Pause";

		// Capture the run rather than reading _file: a second Encode replaces that
		// field while this thread is starting. The thread keeps the file it was given.
		string file = _file!;
		Plan plan = _plan;
		int w = _showW, h = _showH;
		// Playback is capped at 60 fps; ShowExact uses the same cap to turn a frame number back
		// into seconds, so the two must change together.
		double fps = Math.Min(plan.Fps, 60);
		_player = new Thread(() => Play(file, plan, at, seconds, w, h, fps)) { IsBackground = true, Name = "Sample player" };
		_player.Start();
	}

	private void Play(string file, Plan plan, double at, double seconds, int w, int h, double fps)
	{
		// Each player has a stop of its own: it is stopped once it is no longer _player, so the
		// reset for the next player cannot revive it. The test runs on the window's thread
		// too, hence the thread noted here rather than Thread.CurrentThread there.
		Thread me = Thread.CurrentThread;
		bool Stopped() => _stop || _player != me;
		byte[] before = new byte[w * h * 4], after = new byte[w * h * 4];
		// Loop: a spot is often only a couple of seconds, and one pass is too brief
		// to judge a fade or see whether a shake comes back.
		string left = plan.PreviewFilters(w, h);
		// The encoded file only needs scaling to the display size, plus tone mapping when HDR is
		// kept, so both sides are compared the same way.
		string right = $"scale={w}:{h}:flags=bicubic" + (plan.HdrKept ? "," + Plan.ToneMapFor(plan.Info) : "");
		while (!Stopped())
		{
			using var a = new FramePipe(plan.Info.Path, at, seconds, left, w, h);
			using var b = new FramePipe(file, 0, 0, right, w, h);
			var clock = Stopwatch.StartNew();
			int frame = 0;
			while (!Stopped())
			{
				while (_paused && !Stopped()) Thread.Sleep(30);
				if (Stopped()) break;
				long t0 = clock.ElapsedMilliseconds;
				// Both pipes are read in step, one frame each; whichever file ends first ends the
				// pass, and the loop then starts both pipes again from the top.
				if (!a.Read(before) || !b.Read(after)) break;
				int index = frame++;
				try
				{
					Dispatcher.Invoke(() =>
					{
						// Close has been asked for, or a newer player has taken over: the
						// bitmaps are going away or are the new player's, and a frame still
						// queued from before must not be written to them.
						if (Stopped() || _before == null || _before.PixelWidth != w) return;
						_before.WritePixels(new Int32Rect(0, 0, w, h), before, w * 4, 0);
						_after.WritePixels(new Int32Rect(0, 0, w, h), after, w * 4, 0);
						_frame = index;
						_view.Redraw();
					});
				}
				catch (TaskCanceledException) { return; }

				// Pace to the playback rate, so 30 fps means once every 33 ms.
				int wait = (int)(1000.0 / fps - (clock.ElapsedMilliseconds - t0));
				if (wait > 1) Thread.Sleep(wait);
			}
			// A pass that produced no frame would otherwise restart ffmpeg in a tight loop; the
			// pause keeps a failing file from spinning the CPU.
			if (frame == 0) Thread.Sleep(300);
		}
	}

	/// <summary>Re-draw one frame at the picture's own size, from the files on disk.</summary>
	private async Task ShowExact(int frame)
	{
		Plan plan = _plan;
		string? file = _file;
		if (file == null) return;
		// The frame index counts from the start of the sample, so at 30 fps frame 45 is 1.5 s in;
		// the original is sought from SampleAt plus that.
		double at = frame / Math.Min(plan.Fps, 60.0);
		int w = plan.Width, h = plan.Height;
		try
		{
			(byte[]? a, byte[]? c) = await Task.Run(() =>
			{
				var x = new byte[w * h * 4]; var y = new byte[w * h * 4];
				// Seek to the frame wanted in each file and read just that one.
				using var left = new FramePipe(plan.Info.Path, SampleAt + at, 0, plan.PreviewFilters(w, h), w, h, 1);
				using var right = new FramePipe(file, at, 0,
					plan.HdrKept ? Plan.ToneMapFor(plan.Info) : "", w, h, 1);
				return left.Read(x) && right.Read(y) ? (x, y) : (null, null);
			});
			// Another step may have been asked for while this ran; a stale frame
			// must not overwrite the newer one.
			if (a == null || c == null || !_paused || _frame != frame) return;
			var left2 = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, a, w * 4);
			var right2 = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, c, w * 4);
			_view.Set(left2, right2, true);
		}
		catch (Exception e) when (e is IOException or InvalidOperationException) { Log.Write("Exact frame: " + e.Message); }
	}
}
