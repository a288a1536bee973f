using System.Globalization;

namespace Squeeze.Core;

/// <summary>What an encode will do: the encoder, the picture, the sound, the subtitles, and the size it is expected to come out at.</summary>
public sealed class Plan
{
	public MediaInfo Info = null!;
	public Recipe Recipe = null!;
	public Edits Edits = null!;
	public string? Problem;

	public Enc? Encoder;
	public bool TenBit;
	public int Width, Height;
	public double Fps;
	public string FpsArg = "";
	public bool Resized, AutoResized, FpsLowered, AutoFps, MadeConstant;

	public double Start, Duration;

	public bool FixedSize;
	public long VideoBitrate;
	public int Quality;
	public long LimitBytes;
	public bool SoftLimit;

	public List<AudioPlan> Audio = [];
	public List<(int Track, string Codec)> Subs = [];
	public long AudioBytes, OverheadBytes;
	public int SubsDropped;
	public long PredictedBytes;
	public bool Guess, Impossible, AlreadySmall;
	public List<string> Notes = [];
	public bool HdrKept, ToneMapped;

	/// <summary>
	/// Video bitrate implied by the predicted total once audio and overhead are taken off, over
	/// the exact duration, so a short clip's rate is not misstated.
	/// </summary>
	public long PredictedVideoBitrate => Duration > 0 ? Math.Max(0, (long)((PredictedBytes - AudioBytes - OverheadBytes) * 8 / Duration)) : 0;

	// ---- How many bits per pixel a given size of picture needs ------------------

	/// <summary>Bits per pixel per frame that a picture needs to look acceptable.</summary>
	private static double OkBpp(Codec c) => c switch { Codec.Hevc => .034, Codec.Av1 => .028, Codec.Vp9 => .032, _ => .048 };

	/// <summary>Below this a picture is no longer worth it; the size is changed instead.</summary>
	private static double FloorBpp(Codec c) => OkBpp(c) * .42;

	/// <summary>Fast motion needs more bits than slow. 30 fps is the reference; frames above it count for half.</summary>
	private static double Effective(double fps) => fps <= 30 ? fps : 30 + (fps - 30) * .5;

	private static readonly int[] Ladder = [2160, 1440, 1080, 720, 540, 480, 360, 240];

	/// <summary>The standard frame rates, as ffmpeg arguments and as numbers. An unevenly-spaced recording is made even at one of these.</summary>
	private static readonly (string Arg, double Fps)[] Standard =
	[
		("24000/1001", 23.976), ("24", 24), ("25", 25), ("30000/1001", 29.97), ("30", 30), ("50", 50), ("60000/1001", 59.94), ("60", 60),
	];

	/// <summary>
	/// Rounds to the nearest even number, at least 2, since 4:2:0 pictures need even sides: 1079.4
	/// gives 1080, 0.6 gives 2.
	/// </summary>
	private static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

	/// <summary>Three decimals, because ffmpeg wants a number not 24.9999999999.</summary>
	private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>Rendering HDR to SDR with zscale and tone mapping.</summary>
	public static string ToneMapFor(MediaInfo info) =>
		"zscale=tin=" + (info.Hdr == HdrKind.Hlg ? "arib-std-b67" : "smpte2084") +
		":min=bt2020nc:pin=bt2020:rin=tv:t=linear:npl=100," +
		"format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=mobius:param=0.6:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p";

	public static string PixelFormat(Enc e, bool tenBit)
	{
		if (e.Family is "svt" or "vpx")
			return tenBit ? "yuv420p10le" : "yuv420p";
		// The other encoders take NV12, or P010 for 10-bit.
		return tenBit ? "p010le" : "nv12";
	}

	// ---- Which knobs the encoder has ---------------------------------------------

	public static int QualityValue(Enc e, QualityLevel level)
	{
		int i = (int)level;
		return e.Family switch
		{
			// mf: 1-100 where higher is better.
			"mf" => new[] { 75, 60, 45, 30 }[i],
			"nvenc" or "qsv" or "amf" => e.Codec switch { Codec.H264 => new[] { 19, 23, 27, 32 }[i], Codec.Hevc => new[] { 21, 25, 29, 34 }[i], _ => new[] { 24, 29, 34, 40 }[i] },
			// SVT-AV1 is 0-63 like CRF.
			"svt" => new[] { 26, 33, 39, 46 }[i],
			_ => new[] { 26, 33, 40, 46 }[i],
		};
	}

	// ---- Arguments to ffmpeg ------------------------------------------------------

	/// <summary>The codec and rate control. Speed is <see cref="SpeedKind"/> index: 0 fast, 1 normal, 2 best.</summary>
	public static List<string> VideoArgs(Enc e, long bitrate, int quality, SpeedKind speed, bool tenBit, double fps)
	{
		var a = new List<string> { "-c:v", e.Name };
		string bps = bitrate.ToString(CultureInfo.InvariantCulture);
		string max = (bitrate * 3 / 2).ToString(CultureInfo.InvariantCulture);
		string buf = (bitrate * 2).ToString(CultureInfo.InvariantCulture);
		int si = (int)speed;

		switch (e.Family)
		{
			case "mf":
				if (e.Hardware) a.AddRange(["-hw_encoding", "1"]);
				if (bitrate > 0)
				{
					a.AddRange(["-b:v", bps]);
					if (!e.Hardware) a.AddRange(["-rate_control", "u_vbr"]);
				}
				else a.AddRange(["-rate_control", "quality", "-quality", quality.ToString(CultureInfo.InvariantCulture)]);
				break;
			case "nvenc":
				a.AddRange(["-preset", new[] { "p3", "p5", "p7" }[si], "-tune", "hq", "-rc", "vbr"]);
				if (bitrate > 0) a.AddRange(["-b:v", bps, "-maxrate", max, "-bufsize", buf, "-multipass", "fullres"]);
				else a.AddRange(["-cq", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0"]);
				if (e.Codec == Codec.Hevc && tenBit) a.AddRange(["-profile:v", "main10"]);
				break;
			case "qsv":
				a.AddRange(["-preset", new[] { "veryfast", "medium", "veryslow" }[si]]);
				if (bitrate > 0) a.AddRange(["-b:v", bps, "-maxrate", max, "-bufsize", buf]);
				else a.AddRange(["-global_quality", quality.ToString(CultureInfo.InvariantCulture)]);
				if (e.Codec == Codec.Hevc && tenBit) a.AddRange(["-profile:v", "main10"]);
				break;
			case "amf":
				a.AddRange(["-quality", new[] { "speed", "balanced", "quality" }[si]]);
				if (bitrate > 0) a.AddRange(["-rc", "vbr_peak", "-b:v", bps, "-maxrate", max, "-bufsize", buf]);
				else a.AddRange(["-rc", "cqp", "-qp_i", quality.ToString(CultureInfo.InvariantCulture), "-qp_p", (quality + 2).ToString(CultureInfo.InvariantCulture)]);
				break;
			case "svt":
				a.AddRange(["-preset", new[] { "10", "8", "5" }[si]]);
				if (bitrate > 0) a.AddRange(["-b:v", bps]);
				else a.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture)]);
				break;
			default:
				a.AddRange(["-deadline", "good", "-cpu-used", new[] { "5", "3", "2" }[si], "-row-mt", "1", "-tile-columns", "2"]);
				if (bitrate > 0) a.AddRange(["-b:v", bps, "-maxrate", max]);
				else a.AddRange(["-crf", quality.ToString(CultureInfo.InvariantCulture), "-b:v", "0"]);
				break;
		}

		// An explicit GOP length of about three seconds, 24 to 300 frames.
		a.AddRange(["-g", Math.Clamp((int)Math.Round(fps * 3), 24, 300).ToString(CultureInfo.InvariantCulture)]);
		return a;
	}

	// ---- What to do with each audio track ---------------------------------------

	/// <summary>Whether this audio can be copied into the container as it is.</summary>
	private static bool CanCopyAudio(ContainerKind c, string codec) => c switch
	{
		ContainerKind.Mkv => codec.Length > 0,
		ContainerKind.Webm => codec is "opus" or "vorbis",
		_ => codec is "aac" or "mp3" or "ac3" or "eac3" or "alac",
	};

	/// <summary>The AAC bitrate steps; a rate in between is rounded to one of them.</summary>
	private static int AacStep(int kbps) => kbps <= 110 ? 96 : kbps <= 144 ? 128 : kbps <= 176 ? 160 : 192;

	/// <summary>
	/// Output is at most stereo and always 48 kHz. Opus is clamped to 24–256 kbps for mono or
	/// 32–256 for stereo; AAC is snapped to a step, so 64 requested becomes 96.
	/// </summary>
	private AudioPlan EncodeAudio(AudioTrack t, int kbps, bool mono)
	{
		bool opus = Recipe.Container == ContainerKind.Webm || !Encoders.AacWorks;
		int ch = mono ? 1 : Math.Min(Math.Max(1, t.Channels), 2);
		// Snapping means a 64 kbps request for AAC still costs 96 kbps, which the size budget then
		// counts through Bitrate.
		kbps = opus ? Math.Clamp(kbps, ch == 1 ? 24 : 32, 256) : AacStep(kbps);
		return new AudioPlan
		{
			Track = t.Index, Codec = opus ? "libopus" : "aac_mf", Kbps = kbps, Channels = ch, SampleRate = 48000,
			Bitrate = kbps * 1000L,
		};
	}

	/// <summary>What one audio track costs as it comes, for the decision of whether it is worth keeping.</summary>
	private static long SourceAudioRate(AudioTrack t)
	{
		// A track without a known bitrate is estimated: PCM from rate × 16 × channels, so 48 kHz
		// stereo is 1,536,000 bps; FLAC and anything else get fixed guesses.
		if (t.Bitrate > 0) return t.Bitrate;
		return t.Codec switch
		{
			"pcm_s16le" or "pcm_s16be" => t.SampleRate * 16L * Math.Max(1, t.Channels),
			"flac" => 700_000,
			_ => 160_000,
		};
	}

	/// <summary>
	/// totalRate is the whole target in bits per second, or 0 for a quality goal, where nothing is
	/// too heavy and re-encoding picks 160 or 128 kbps by the source rate.
	/// </summary>
	private void PlanAudio(long totalRate)
	{
		Audio.Clear();
		if (Recipe.Audio == AudioKind.Remove || Edits.Mute || Info.Audio.Count == 0) return;
		var tracks = Recipe.Tracks == TracksKind.First ? Info.Audio.Take(1) : Info.Audio;
		foreach (var t in tracks)
		{
			bool copyable = CanCopyAudio(Recipe.Container, t.Codec);
			switch (Recipe.Audio)
			{
				case AudioKind.Reencode:
					Audio.Add(EncodeAudio(t, Recipe.AudioKbps, false));
					continue;
				case AudioKind.Mono:
					Audio.Add(EncodeAudio(t, Math.Min(Recipe.AudioKbps, 96), true));
					continue;
			}

			// Copied whenever the container takes it and it is not disproportionate: more than 14% of the total rate.
			long srcRate = SourceAudioRate(t);
			// With all tracks kept, one track's rate is multiplied by the track count, so every
			// track is judged as if the others cost the same. At a 1 Mbps target the limit is 140
			// kbps.
			bool tooHeavy = totalRate > 0 && srcRate * (Recipe.Tracks == TracksKind.First ? 1 : Info.Audio.Count) > totalRate * .14;
			if (copyable && !tooHeavy)
				Audio.Add(new AudioPlan { Track = t.Index, Copy = true, Codec = t.Codec, Channels = t.Channels, Bitrate = srcRate });
			else
				// Re-encoded otherwise, at a rate that follows the size target, at most 160 kbps.
				Audio.Add(EncodeAudio(t, totalRate <= 0 ? (srcRate >= 150_000 ? 160 : 128) : totalRate >= 2_000_000 ? 128 : totalRate >= 600_000 ? 96 : 64, false));
		}
	}

	// ---- Subtitles ---------------------------------------------------------------

	private void PlanSubtitles()
	{
		Subs.Clear();
		SubsDropped = 0;
		if (!Recipe.Subtitles) return;
		foreach (var s in Info.Subtitles)
		{
			// MKV copies anything except mov_text, which it cannot hold and is turned into SRT;
			// WebM and MP4 take only text subtitles, converted to their own format.
			string? codec = Recipe.Container switch
			{
				ContainerKind.Mkv => s.Codec == "mov_text" ? "srt" : "copy",
				ContainerKind.Webm => s.Text ? "webvtt" : null,
				_ => s.Text ? "mov_text" : null,
			};
			if (codec is null) { SubsDropped++; continue; }
			Subs.Add((s.Index, codec));
		}
	}

	// ---- Stream overhead ----------------------------------------------------------

	/// <summary>What the container costs, independent of the codecs.</summary>
	private long Overhead(double fps) => (long)(Duration * fps * 12 /* index */ + Duration * 47 * 9 * Audio.Count + 6_000 /* header */);

	// ---- The plan -----------------------------------------------------------------

	public static Plan Make(MediaInfo info, Recipe recipe, Edits edits, long measuredVideoBitrate = 0)
	{
		var p = new Plan { Info = info, Recipe = recipe, Edits = edits };
		if (info.Problem != null) { p.Problem = info.Problem; return p; }
		if (!Encoders.Ready) { p.Problem = "Squeeze is still finding out which encoders this PC has."; return p; }

		// The start is kept at least 0.1 s before the end, and the end at least 0.1 s after the
		// start, so Duration is never below 0.1 and the divisions by it hold.
		p.Start = Math.Clamp(edits.TrimStart, 0, Math.Max(0, info.Duration - .1));
		double end = edits.TrimEnd > .0005 ? Math.Clamp(edits.TrimEnd, p.Start + .1, info.Duration) : info.Duration;
		p.Duration = Math.Max(.1, end - p.Start);

		// ---- Geometry first, because bitrate depends on pixels ----

		// The picture as the player shows it: the crop, then the turn.
		double picW = info.Width, picH = info.Height;
		// The crop is floored to even sizes, as its filter is, so the two agree.
		if (edits.Cropped) { picW = Math.Clamp(edits.CropW, 16, info.Width) / 2 * 2; picH = Math.Clamp(edits.CropH, 16, info.Height) / 2 * 2; }
		if (edits.Rotate is 90 or 270) (picW, picH) = (picH, picW);

		// A maximum never makes something bigger.
		double scale = 1;
		if (recipe.Resolution == ResKind.Custom)
			scale = Math.Min(1, Math.Min(recipe.CustomWidth / picW, recipe.CustomHeight / picH));
		else if (recipe.MaxHeight > 0)
			scale = Math.Min(1, recipe.MaxHeight / Math.Min(picW, picH));

		int srcW = Even(picW), srcH = Even(picH);
		// A scale within 0.1% of 1 counts as unscaled, so rounding alone does not mark the picture
		// as resized.
		p.Width = scale < .999 ? Even(picW * scale) : srcW;
		p.Height = scale < .999 ? Even(picH * scale) : srcH;
		p.Resized = scale < .999;

		// ---- Frame rate: a cap, or a correction ----

		p.Fps = info.Fps;
		if (info.Vfr)
		{
			// The standard rate that is closest to what the recording actually ran at, rather than to its nominal value.
			double basis = info.BaseFps > 0 ? info.BaseFps : info.Fps;
			var nearest = Standard.OrderBy(s => Math.Abs(s.Fps - basis)).First();
			// Above 61 fps the source is brought down to the highest standard rate, 60, rather
			// than the nearest one.
			if (basis > 61) nearest = Standard[^1];
			p.Fps = nearest.Fps;
			p.FpsArg = nearest.Arg;
			p.MadeConstant = true;
		}
		// The 0.5 margin lets 60000/1001 pass under a 60 cap, and 29.97 under 30, without being
		// lowered.
		if (recipe.MaxFps > 0 && p.Fps > recipe.MaxFps + .5) p.LowerFps(recipe.MaxFps, false);

		// ---- HDR or not ----

		// A Dolby Vision recording of profile 5 has no standard HDR layer underneath to convert from.
		bool hdr = info.Hdr != HdrKind.None;
		if (hdr && info.DolbyVisionProfile == 5)
		{
			p.Problem = "This is a Dolby Vision recording with no standard HDR layer underneath (profile 5). Squeeze cannot convert its colours correctly, so it leaves it alone.";
			return p;
		}
		// HDR is kept only if a 10-bit encoder exists for this codec and hardware choice;
		// otherwise it is tone mapped, never passed through as 8-bit.
		bool keepHdr = hdr && recipe.Hdr == HdrChoice.KeepIfPossible && recipe.Codec != Codec.H264 && Encoders.Pick(recipe.Codec, recipe.Hardware, true) != null;
		p.TenBit = keepHdr;
		p.HdrKept = keepHdr;
		p.ToneMapped = hdr && !keepHdr;

		// ---- Encoder ----

		p.Encoder = Encoders.Pick(recipe.Codec, recipe.Hardware, keepHdr);
		if (p.Encoder == null)
		{
			string name = Recipe.CodecName(recipe.Codec);
			p.Problem = !Encoders.Has(recipe.Codec)
				? recipe.Codec is Codec.H264 or Codec.Hevc
					? $"This PC has no working {name} encoder. Squeeze uses the one built into Windows or the graphics card for {name}; choose AV1, or see Settings for what was found."
					: "This PC has no working " + name + " encoder."
				: recipe.Hardware == HardwareKind.Hardware
					? $"This PC's graphics card has no working {name} encoder. Set \"Encoder\" to automatic or software."
					: $"There is no software {name} encoder on this PC, only the graphics card's. Set \"Encoder\" to automatic or hardware.";
			return p;
		}

		// Subtitles are planned before the goal split, because both goals, and the already-small
		// early return, use them.
		p.PlanSubtitles();

		// ---- Bitrate, or quality ----

		if (recipe.Goal == GoalKind.Quality)
		{
			p.Quality = QualityValue(p.Encoder, recipe.Quality);
			p.PlanAudio(0);
			p.Sizes();
			// With no measured rate, the guess is bits per pixel per frame by quality level,
			// scaled per codec relative to H.264, raised for smaller pictures by (1920×1080 /
			// pixels)^0.22, times pixels and effective fps. At 1280×720, 30 fps, H.264, first
			// level: .21 × 2.25^.22 ≈ .251 bpp, about 6.9 Mbps.
			long bps = measuredVideoBitrate > 0 ? measuredVideoBitrate : (long)((recipe.Codec == Codec.Hevc ? .7 : recipe.Codec == Codec.Av1 ? .62 : recipe.Codec == Codec.Vp9 ? .68 : 1) * (new[] { .21, .145, .096, .053 }[(int)recipe.Quality]) * Math.Pow(1920.0 * 1080 / Math.Max(1.0, (double)p.Width * p.Height), .22) * p.Width * p.Height * Effective(p.Fps));
			if (measuredVideoBitrate <= 0) p.Guess = true;
			p.PredictedBytes = (long)(bps * p.Duration / 8) + p.AudioBytes + p.OverheadBytes;
			p.Describe();
			return p;
		}

		p.FixedSize = true;
		double keepFrac = info.Duration > 0 ? p.Duration / info.Duration : 1;
		p.SoftLimit = recipe.Goal == GoalKind.Percent;
		// A percentage is applied to the trimmed share of the original: 50% of a 100 MB file with
		// half trimmed away gives 25 MB.
		p.LimitBytes = p.SoftLimit ? (long)(info.Bytes * keepFrac * recipe.Percent / 100) : recipe.TargetBytes;

		// A little is left spare below the limit: 1% for a share of the original, 3% for a fixed size.
		double targetTotal = p.LimitBytes * (p.SoftLimit ? .99 : .97);
		// Audio is planned against the whole target rate, then its size and the overhead are
		// subtracted; the remainder is the video budget.
		p.PlanAudio((long)(targetTotal * 8 / p.Duration));
		p.Sizes();
		long videoBytes = (long)targetTotal - p.AudioBytes - p.OverheadBytes;

		// Audio is not allowed to starve the picture. If it is, spend less on it.
		if (p.Audio.Count > 0 && videoBytes < targetTotal * .5 && p.Audio.Any(a => a.Copy || a.Kbps > 96))
		{
			var chosen = recipe.Tracks == TracksKind.First ? info.Audio.Take(1) : info.Audio;
			// The list is rebuilt from the source tracks, so tracks that were copied are now
			// re-encoded too.
			p.Audio = chosen.Select(t => p.EncodeAudio(t, 64, recipe.Audio == AudioKind.Mono)).ToList();
			p.Sizes();
			videoBytes = (long)targetTotal - p.AudioBytes - p.OverheadBytes;
		}

		p.VideoBitrate = (long)(videoBytes * 8 / p.Duration);

		// A file already under the requested size is not worth re-encoding, and left alone.
		long keepTotal = (long)(info.Bytes * keepFrac);
		// Only for a fixed size: a percentage of the original is always re-encoded.
		if (!p.SoftLimit && keepTotal <= p.LimitBytes)
		{
			if (!edits.Any)
			{
				p.AlreadySmall = true;
				p.PredictedBytes = info.Bytes;
				p.Notes.Add($"Already {Fmt.Size(info.Bytes)}, which is under {recipe.TargetMb:0.##} MB: it will be left as it is. Choose a Quality goal to compress it anyway.");
				return p;
			}
			// With edits it is re-encoded, but at no more than its own bitrate.
			p.VideoBitrate = Math.Min(p.VideoBitrate, Math.Max(150_000, info.VideoBitrate));
			targetTotal = Math.Min(targetTotal, p.VideoBitrate * p.Duration / 8 + p.AudioBytes + p.OverheadBytes);
		}

		p.FitPicture(srcW, srcH);
		// An impossible plan predicts from the raised floor bitrate, so the prediction can exceed
		// the limit; otherwise it is the spare-adjusted target.
		p.PredictedBytes = p.Impossible ? (long)(p.VideoBitrate * p.Duration / 8) + p.AudioBytes + p.OverheadBytes : (long)targetTotal;
		p.Describe();
		return p;
	}

	/// <summary>Audio and stream overhead, in bytes, for the current plan.</summary>
	private void Sizes()
	{
		AudioBytes = (long)(Audio.Sum(a => a.Bitrate) * Duration / 8);
		OverheadBytes = Overhead(Fps);
	}

	/// <summary>Halving instead of taking exactly <paramref name="cap"/> when half lands within 10% below the cap; otherwise the highest standard rate under it.</summary>
	private void LowerFps(double cap, bool auto)
	{
		double half = Fps / 2;
		// Halving is taken when half lands within 10% below the cap: 60 under a cap of 30 gives
		// 30, and 50 gives 25. Otherwise the highest standard rate at or under the cap, which must
		// exist because the lowest standard rate is 23.976.
		var step = half <= cap + .01 && half >= cap * .9 ? Standard.OrderBy(s => Math.Abs(s.Fps - half)).First() : Standard.Last(s => s.Fps <= cap + .01);
		Fps = step.Fps;
		FpsArg = step.Arg;
		FpsLowered = true;
		AutoFps = auto;
	}

	/// <summary>If the bitrate leaves the picture too thin, lower the frame rate or make the picture smaller until it clears.</summary>
	private void FitPicture(int srcW, int srcH)
	{
		double ok = OkBpp(Recipe.Codec), floor = FloorBpp(Recipe.Codec);

		// The picture's own size first, then the common sizes below it.
		var sizes = new List<(int W, int H)> { (Width, Height) };
		int shortSide = Math.Min(Width, Height);
		// Each smaller ladder size scales both sides by the same factor, so the shape is kept:
		// 1920×1080 at 720 gives 1280×720.
		foreach (int s in Ladder.Where(s => s < shortSide))
		{
			double k = (double)s / shortSide;
			sizes.Add((Even(Width * k), Even(Height * k)));
		}

		// Bits per pixel per frame at a given size and frame rate; a size fits when this reaches
		// the acceptable level.
		double Budget(int w, int h, double fps) => VideoBitrate / ((double)w * h * Effective(fps));
		(int W, int H)? BestFit() => sizes.Select(s => ((int W, int H)?)s).FirstOrDefault(s => Budget(s!.Value.W, s.Value.H, Fps) >= ok);

		// When no size fits, the frame rate is lowered first if it is above 31.
		var fit = BestFit();
		if (fit == null && Fps > 31)
		{
			LowerFps(30, true);
			// The overhead depends on frames per second, so it is recomputed after the rate
			// changes; VideoBitrate itself is not.
			OverheadBytes = Overhead(Fps);
			fit = BestFit();
		}

		var smallest = sizes[^1];
		if (fit == null)
		{
			fit = smallest;
			// The smallest size is used when none reaches the acceptable level; it is called
			// impossible only if it is under the floor too. The bitrate is then raised to the
			// floor at that size.
			if (VideoBitrate <= 0 || Budget(smallest.W, smallest.H, Fps) < floor)
			{
				// Not even the smallest size sensible is enough. Budget at that size rather than the requested one, so the
				// prediction says what would really be written.
				Impossible = true;
				VideoBitrate = (long)(floor * smallest.W * smallest.H * Effective(Fps));
			}
		}

		if (fit.Value.W != Width || fit.Value.H != Height)
		{
			AutoResized = true;
			Width = fit.Value.W;
			Height = fit.Value.H;
		}
	}

	private void Describe()
	{
		var info = Info;
		if (Impossible)
			Notes.Add($"{Recipe.GoalLabel} is not possible for a video {Fmt.Duration(TimeSpan.FromSeconds(Duration))} long without ruining the picture. The smallest sensible result is about {Fmt.Mb(PredictedBytes)}, at {Width} × {Height}.");
		else if (AutoResized)
			Notes.Add($"The picture is made smaller, {Math.Min(Width, Height)}p instead of {Math.Min(info.Width, info.Height)}p: at full size the bitrate this target leaves would be too thin to look acceptable.");
		if (AutoFps) Notes.Add($"The frame rate is halved to {Fmt.Fps(Fps)} for the same reason.");
		if (MadeConstant)
			Notes.Add($"This recording's frames are unevenly spaced (variable frame rate, about {Fmt.Fps(info.Fps)}). They are made even at {Fmt.Fps(Fps)} so it plays everywhere; sound stays in step.");
		if (HdrKept)
			Notes.Add($"HDR is kept ({info.HdrLabel}, 10-bit {Recipe.CodecName(Recipe.Codec)}).");
		if (ToneMapped) Notes.Add(Recipe.Hdr == HdrChoice.ToStandard
			? "HDR is converted to standard range with tone mapping, as chosen."
			: Recipe.Codec == Codec.H264
			? "This is an HDR recording. H.264 cannot carry HDR in a way players agree on, so it is converted to standard range with proper tone mapping. Choose HEVC or AV1 to keep HDR."
			: $"This is an HDR recording, and this PC has no 10-bit {Recipe.CodecName(Recipe.Codec)} encoder to keep it, so it is converted to standard range with proper tone mapping.");
		if (info.Interlaced) Notes.Add("The recording is interlaced; it is deinterlaced.");

		var re = Audio.Where(a => !a.Copy).ToList();
		if (Recipe.Audio == AudioKind.Keep && re.Count > 0 && !Edits.Mute)
			Notes.Add(FixedSize
				? $"Sound is re-encoded at {re[0].Kbps} kbps to leave room for the picture."
				: $"Sound is re-encoded ({(re[0].Codec == "libopus" ? "Opus" : "AAC")}, {re[0].Kbps} kbps): {Recipe.ContainerName(Recipe.Container)} cannot hold it as it is.");
		if (re.Any(a => Info.Audio[a.Track].Channels > 2 && a.Channels == 2))
			Notes.Add("Surround sound is mixed down to stereo where it is re-encoded.");
		if (SubsDropped > 0)
			Notes.Add($"{Fmt.Count(SubsDropped, "subtitle track is", "subtitle tracks are")} pictures rather than text and cannot go into {Recipe.ContainerName(Recipe.Container)}; choose MKV to keep {(SubsDropped == 1 ? "it" : "them")}.");

		// A quality-led result expected to be no smaller than the original is noted, unless the plan edits the picture.
		if (!FixedSize && !Guess
			&& PredictedBytes >= info.Bytes * (Duration / Math.Max(.1, info.Duration)) && !Edits.Any)
			Notes.Add("At this quality the result would be no smaller than the original, which is already well compressed. Squeeze would keep the original.");
	}

	// ---- Command lines ---------------------------------------------------------------

	/// <summary>The picture's filters, without a size: a preview shows the whole picture, at whatever size the window has.</summary>
	private string Filters(int? previewW = null, int? previewH = null)
	{
		var f = new List<string>();
		var info = Info;

		if (info.Interlaced) f.Add("bwdif=mode=send_frame");

		// A picture coded at another size than it is shown is scaled to the shown size first.
		int keepW = info.Width;
		int keepH = info.Height;
		bool turned = info.Rotation is 90 or 270;
		// The coded and shown sizes are compared with the coded sides swapped for a turned
		// picture, since the shown size already has the turn applied.
		if ((turned ? info.CodedHeight : info.CodedWidth) != keepW)
			f.Add($"scale={keepW}:{keepH}");

		// Taken from the decoded picture, the same one the player and the size limit measured.
		if (Edits.Cropped)
		{
			// The crop is made even and clamped within the picture, the same way as in Make, so it
			// matches the size the plan was built from.
			int w = Math.Clamp(Edits.CropW, 16, keepW) / 2 * 2;
			int h = Math.Clamp(Edits.CropH, 16, keepH) / 2 * 2;
			int x = Math.Clamp(Edits.CropX, 0, keepW - w), y = Math.Clamp(Edits.CropY, 0, keepH - h);
			f.Add($"crop={w}:{h}:{x}:{y}");
		}

		if (Edits.Rotate == 90) f.Add("transpose=clock");
		else if (Edits.Rotate == 270) f.Add("transpose=cclock");
		else if (Edits.Rotate == 180) f.Add("hflip,vflip");
		if (Edits.FlipH) f.Add("hflip");
		if (Edits.FlipV) f.Add("vflip");

		if (FpsArg.Length > 0) f.Add("fps=" + FpsArg);

		int w2 = previewW ?? Width, h2 = previewH ?? Height;
		// Scaling comes after crop, turn and fps, so the target size is that of the finished
		// picture; tone mapping follows on the scaled, fewer pixels.
		f.Add($"scale={w2}:{h2}:flags=lanczos");
		if (ToneMapped) f.Add(ToneMapFor(info));
		f.Add("setsar=1");
		// A preview leaves the pixel format to the viewer, and has no encoder to match.
		if (previewW is null) f.Add("format=" + PixelFormat(Encoder!, TenBit));
		return string.Join(",", f);
	}

	public string PreviewFilters(int w, int h) => Filters(w, h);

	private string Format => Recipe.Container switch { ContainerKind.Mkv => "matroska", ContainerKind.Webm => "webm", _ => "mp4" };

	/// <summary>The whole encode, or a window of it as the measuring pass does.</summary>
	public List<string> Args(string output, (double At, double Dur)? sample = null, long videoBitrate = 0)
	{
		var info = Info;
		double at = sample?.At ?? Start, dur = sample?.Dur ?? Duration;
		var a = new List<string> { "-hide_banner", "-nostdin", "-y", "-v", "error", "-nostats", "-stats_period", "0.5", "-progress", "pipe:1" };
		// Seeked before the input.
		if (at > .0005) a.AddRange(["-ss", F(at)]);
		a.AddRange(["-i", info.Path]);
		// The length, for a sample or a trim.
		if (sample != null || Edits.Trimmed) a.AddRange(["-t", F(dur)]);

		a.AddRange(["-map", "0:v:0", "-vf", Filters()]);
		// A fixed-size plan uses the given bitrate when one is passed, as the measuring pass does;
		// a quality plan passes 0, which selects constant quality.
		a.AddRange(VideoArgs(Encoder!, FixedSize ? videoBitrate > 0 ? videoBitrate : VideoBitrate : 0, Quality, Recipe.Speed, TenBit, Fps));
		if (FpsArg.Length > 0) a.AddRange(["-fps_mode", "cfr"]);

		if (HdrKept)
			a.AddRange(["-color_primaries", "bt2020", "-color_trc", info.Hdr == HdrKind.Hlg ? "arib-std-b67" : "smpte2084", "-colorspace", "bt2020nc"]);
		else if (ToneMapped)
			a.AddRange(["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
		if (Recipe.Codec == Codec.Hevc && Recipe.Container == ContainerKind.Mp4) a.AddRange(["-tag:v", "hvc1"]); // for Safari and QuickTime

		// The measuring pass encodes picture only, so its rate measures video alone.
		if (sample != null || Audio.Count == 0)
		{
			a.Add("-an");
		}
		else
		{
			for (int i = 0; i < Audio.Count; i++)
			{
				var t = Audio[i];
				a.AddRange(["-map", $"0:a:{t.Track}"]);
				// Output stream i is paired with the source audio index in Track; options are
				// numbered by position in the plan, not by source track.
				if (t.Copy) a.AddRange([$"-c:a:{i}", "copy"]);
				else a.AddRange([$"-c:a:{i}", t.Codec, $"-b:a:{i}", t.Kbps + "k", $"-ac:a:{i}", t.Channels.ToString(CultureInfo.InvariantCulture), $"-ar:a:{i}", "48000"]);
			}
		}

		if (sample != null || Subs.Count == 0) a.Add("-sn");
		else for (int i = 0; i < Subs.Count; i++) a.AddRange(["-map", $"0:s:{Subs[i].Track}", $"-c:s:{i}", Subs[i].Codec]);

		a.Add("-dn"); // Data streams are dropped; some containers refuse to hold them.
		// Font attachments, for MKV subtitles in ASS/SSA. The measuring pass never needs them.
		if (Recipe.Container == ContainerKind.Mkv && sample == null) a.AddRange(["-map", "0:t?", "-c:t", "copy"]);

		if (sample != null || Recipe.Metadata == MetaKind.StripAll)
		{
			// Everything is removed, chapters too; the creation time and the audio languages are then put back.
			a.AddRange(["-map_metadata", "-1", "-map_chapters", "-1"]);
			if (sample == null)
			{
				if (info.CreationTime.Length > 0) a.AddRange(["-metadata", "creation_time=" + info.CreationTime]);
				for (int i = 0; i < Audio.Count; i++)
					if (info.Audio[Audio[i].Track].Language.Length > 0) a.AddRange([$"-metadata:s:a:{i}", "language=" + info.Audio[Audio[i].Track].Language]);
			}
		}
		else
		{
			a.AddRange(["-map_metadata", "0"]);
			if (Recipe.Metadata == MetaKind.StripLocation)
				// The keys where cameras and phones store the location, cleared.
				foreach (string k in new[] { "location", "location-eng", "com.apple.quicktime.location.ISO6709", "com.apple.quicktime.location.accuracy.horizontal", "com.android.capture.location", "xyz" })
					a.AddRange(["-metadata", k + "="]);
		}

		if (Recipe.Container == ContainerKind.Mp4)
			a.AddRange(["-movflags", "+faststart"]); // so playback can start before the whole file has loaded
		a.AddRange(["-max_muxing_queue_size", "4096"]);
		a.AddRange(["-f", Format, output]);
		return a;
	}

	/// <summary>One line of what is about to happen, for the window to show before anyone presses go.</summary>
	public string Summary()
	{
		if (Problem != null) return Problem;
		if (AlreadySmall) return $"already under {Recipe.TargetMb:0.##} MB: left as it is";
		string size = FixedSize && !Impossible && !SoftLimit ? "just under " + Fmt.Mb(LimitBytes) : "about " + Fmt.Mb(PredictedBytes);
		string rate = FixedSize ? Fmt.Rate(VideoBitrate) : (!Guess ? "about " + Fmt.Rate(PredictedVideoBitrate) : "");
		return string.Join("  ·  ", new[] { size, $"{Width} × {Height}", Fmt.Fps(Fps), rate, Recipe.CodecName(Recipe.Codec) + (HdrKept ? " HDR" : "") }.Where(s => s.Length > 0));
	}
}
