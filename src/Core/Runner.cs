using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Squeeze.Core;

public static class Runner
{
	public static bool UseEverything;

	public static Func<string, long> FreeSpaceOf = FreeSpace;

	static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

	public static string Destination(string source, Recipe recipe)
	{
		string dir = Path.GetDirectoryName(source) ?? "";
		string stem = Path.GetFileNameWithoutExtension(source);
		if (recipe.Output == OutputKind.Folder)
		{
			// In folder mode, the suffix is added only when the folder and extension would give
			// back the source's own path.
			string wanted = Path.Combine(recipe.Folder, stem + recipe.Extension);
			// Pointed at the same folder: the new name must carry more than the extension changed.
			return !wanted.Equals(source, StringComparison.OrdinalIgnoreCase)
				? wanted
				: Path.Combine(recipe.Folder, stem + recipe.Suffix + recipe.Extension);
		}
		return recipe.Output switch
		{
			OutputKind.Replace => Path.Combine(dir, stem + recipe.Extension),
			_ => Path.Combine(dir, stem + recipe.Suffix + recipe.Extension)
		};
	}

	/// <summary>"name.mp4" → "name (2).mp4", "(3)", ... until the name is free. The "exists" check covers a neighbour's unfinished ".squeeze-part" file, whose result must not then be written under the same name.</summary>
	public static string Numbered(string path)
	{
		string dir = Path.GetDirectoryName(path) ?? "";
		string name = Path.GetFileNameWithoutExtension(path);
		string ext = Path.GetExtension(path);
		// This loop has no upper bound and ends only when a free name is found.
		for (int n = 2; ; n++)
		{
			string candidate = Path.Combine(dir, $"{name} ({n}){ext}");
			if (!File.Exists(candidate) && !File.Exists(candidate + ".squeeze-part"))
			{
				return candidate;
			}
		}
	}

	/// <summary>Free bytes where <paramref name="path"/> lives, or -1 when it cannot be told (a network share). -1 means "not checked", not "lots".</summary>
	public static long FreeSpace(string path)
	{
		try
		{
			string root = Path.GetPathRoot(Path.GetFullPath(path));
			// A missing root or a UNC path (\\server) has no DriveInfo, so it is reported as not
			// checked.
			if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
			{
				return -1;
			}
			DriveInfo d = new(root);
			return d.AvailableFreeSpace;
		}
		catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
		{
			return -1;
		}
	}

	sealed record Encoded(int Code, string Error, TimeSpan Took, TimeSpan Cpu);

	/// <summary>Run ffmpeg and report its progress back. Always via the args object, so no paths are concatenated.</summary>
	static async Task<Encoded> Encode(List<string> args, double seconds, RunControl control, CancellationToken cancel, Action<double, double, double> progress)
	{
		var sw = Stopwatch.StartNew();
		using var p = Proc.Start(Paths.Ffmpeg, args, !UseEverything, false);
		// Stdin is closed at once, so ffmpeg cannot wait for keyboard input.
		p.StandardInput.Close();
		control?.Attach(p);
		// Cancelling kills ffmpeg; the registration lasts until the process is done with.
		using var reg = cancel.Register(() => Proc.Kill(p));
		List<string> errors = [];
		// Stderr is drained at the same time as stdout is read, so a full stderr pipe cannot block
		// ffmpeg. Only the last 40 lines are kept.
		Task drain = Task.Run(async () =>
		{
			while (true)
			{
				string line = await p.StandardError.ReadLineAsync();
				if (line == null)
				{
					break;
				}
				lock (errors)
				{
					errors.Add(line);
					while (errors.Count > 40)
					{
						errors.RemoveAt(0);
					}
				}
			}
		});

		// Progress comes as "key=value" lines on stdout. Speed and fps are noted as they go past and sent up with each position.
		double speed = 0;
		double fps = 0;
		try
		{
			while (true)
			{
				string line = await p.StandardOutput.ReadLineAsync();
				if (line == null)
				{
					break;
				}
				int eq = line.IndexOf('=');
				if (eq < 0)
				{
					continue;
				}
				string key = line[..eq];
				string value = line[(eq + 1)..].Trim();
				if (key == "speed" && double.TryParse(value.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
				{
					speed = s;
				}
				else if (key == "fps" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double f))
				{
					fps = f;
				}
				else if (key == "out_time_us" && long.TryParse(value, out long us) && us >= 0)
				{
					// The divisor is held at 0.1 s or more, so a zero duration does not divide by
					// zero, and the fraction is clamped to 0–1.
					progress?.Invoke(Math.Clamp(us / 1e6 / Math.Max(.1, seconds), 0, 1), speed, fps);
				}
			}
			await p.WaitForExitAsync();
			// The drain is awaited before the error lines are read, so the last line is complete.
			await drain;
		}
		finally
		{
			control?.Attach(null);
		}
		TimeSpan cpu = TimeSpan.Zero;
		try
		{
			// Reading the CPU time can throw once the process is gone. In that case it stays zero.
			cpu = p.TotalProcessorTime;
		}
		catch (InvalidOperationException)
		{
		}
		string last;
		lock (errors)
		{
			last = errors.LastOrDefault(l => l.Trim().Length > 0) ?? "";
		}
		return new Encoded(p.ExitCode, last, sw.Elapsed, cpu);
	}

	/// <summary>Turn an encoder's last error line into something the person reading about it would have asked for.</summary>
	static string Why(string engineSays)
	{
		string lo = engineSays.ToLowerInvariant();
		if (lo.Contains("no space left"))
		{
			return "The drive ran out of space.";
		}
		if (lo.Contains("permission denied") || lo.Contains("access is denied"))
		{
			return "Windows would not let Squeeze write there.";
		}
		if (lo.Contains("invalid data found") || lo.Contains("error while decoding") || lo.Contains("corrupt"))
		{
			return "The video is damaged and could not be read to its end.";
		}
		// ffmpeg names the stage in front of the message ("[vist#0:0 @ 0000...] ..."). Keep only what came after the closing bracket.
		int close = engineSays.IndexOf("] ", StringComparison.Ordinal);
		// The bracket is cut only when the line starts with '[', so a "] " inside the message text
		// is left alone.
		string text = engineSays.StartsWith('[') && close > 0 ? engineSays[(close + 2)..] : engineSays;
		return text.Trim().Length == 0 ? "The encoder stopped without saying why." : "The encoder stopped: " + text.Trim().TrimEnd('.') + ".";
	}

	/// <summary>Open what came out and compare it with what was meant. Returns null when it checks out.</summary>
	public static async Task<string> Verify(string file, Plan plan, bool thorough, CancellationToken cancel)
	{
		MediaInfo got = Probe.Read(file, cancel);
		if (got.Problem != null)
		{
			return "the result cannot be opened (" + got.Problem + ")";
		}
		// Too short means the encoder stopped at a damaged frame and the file is cut there.
		if (Math.Abs(got.Duration - plan.Duration) > 0.5)
		{
			return got.Duration < plan.Duration
				? $"the result is {Fmt.Clock(got.Duration, true)} long instead of {Fmt.Clock(plan.Duration, true)}, which means the original could not be read to its end (it is probably damaged from about {Fmt.Clock(plan.Start + got.Duration, false)} on)"
				: "the result is " + Fmt.Clock(got.Duration, true) + " long instead of " + Fmt.Clock(plan.Duration, true);
		}
		if (got.Width != plan.Width || got.Height != plan.Height)
		{
			return $"the result's picture is {got.Width} × {got.Height} instead of {plan.Width} × {plan.Height}";
		}
		if (got.Audio.Count != plan.Audio.Count)
		{
			return $"the result has {got.Audio.Count} sound tracks instead of {plan.Audio.Count}";
		}
		// Files of 12 s or less are decoded whole, since three 4-second windows would cover almost
		// all of them anyway.
		if (thorough || got.Duration <= 12)
		{
			return await Decode(0, 0, true);
		}
		// Three decodes of four seconds each, at the start, the middle and the end; then the whole file is read through without decoding.
		foreach (double at in new[] { 0.0, got.Duration / 2 - 2, got.Duration - 4 })
		{
			string problem = await Decode(Math.Max(0, at), 4, false);
			if (problem != null)
			{
				return problem;
			}
		}
		Proc.Result r = await Proc.Run(Paths.Ffmpeg,
			new List<string> { "-v", "error", "-nostdin", "-xerror", "-i", file, "-map", "0", "-c", "copy", "-f", "null", "-" },
			cancel, timeoutMs: 30 * 60 * 1000, useEverything: UseEverything);
		return r.Code == 0 && r.Err.Trim().Length == 0 ? null : "the result cannot be read through to its end (" + r.LastError + ")";

		async Task<string> Decode(double from, double length, bool all)
		{
			// Only the first picture and the sounds are mapped, so no other stream is decoded.
			List<string> a = ["-v", "error", "-nostdin", "-xerror"];
			if (!all)
			{
				a.AddRange(["-ss", F(from)]);
			}
			a.AddRange(["-i", file]);
			if (!all)
			{
				a.AddRange(["-t", F(length)]);
			}
			a.AddRange(["-map", "0:v:0"]);
			if (got.Audio.Count > 0)
			{
				a.AddRange(["-map", "0:a"]);
			}
			a.AddRange(["-f", "null", "-"]);
			Proc.Result d = await Proc.Run(Paths.Ffmpeg, a, cancel, timeoutMs: all ? 6 * 60 * 60 * 1000 : 180_000, useEverything: UseEverything);
			return d.Code == 0 && d.Err.Trim().Length == 0 ? null : "the result does not decode cleanly (" + (d.LastError.Length > 0 ? d.LastError : "the decoder stopped") + ")";
		}
	}

	static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Write("Could not remove " + path + ": " + ex.Message);
		}
	}

	/// <summary>Encode one file, check the result and save it where the recipe says.</summary>
	public static async Task<ItemResult> Run(Item item, Recipe recipe, RunControl control, Action<Progress> report, Action<string> started = null)
	{
		Stopwatch clock = Stopwatch.StartNew();
		MediaInfo info = item.Info;
		ItemResult result = new() { Item = item, Before = info.Bytes };

		ItemResult Finish(Verdict v, string reason = "")
		{
			result.Verdict = v;
			result.Reason = reason;
			result.Took = clock.Elapsed;
			return result;
		}

		if (info.Problem != null)
		{
			return Finish(Verdict.Skipped, info.Problem);
		}
		if (!File.Exists(info.Path))
		{
			return Finish(Verdict.Skipped, "The file is no longer there.");
		}

		Plan plan = Plan.Make(info, recipe, item.Edits, item.MeasuredFor(recipe));
		result.Plan = plan;
		if (plan.Problem != null)
		{
			return Finish(Verdict.Skipped, plan.Problem);
		}
		if (plan.AlreadySmall)
		{
			result.After = info.Bytes;
			return Finish(Verdict.Kept, $"It is already {Fmt.Size(info.Bytes)}, under {recipe.TargetMb:0.##} MB, so it was left as it is.");
		}

		result.Notes.AddRange(plan.Notes);
		result.Encoder = plan.Encoder.Label;

		// Where the file is going, and whether that place already has it, settled before any encoding.
		string dest = Destination(info.Path, recipe);
		bool replaceOriginal = recipe.Output == OutputKind.Replace;
		bool recycleExisting = false;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(dest));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return Finish(Verdict.Failed, "The output folder could not be made: " + ex.Message);
		}
		if (!replaceOriginal && File.Exists(dest))
		{
			// A stored "for all" answer takes over only when the recipe itself says to ask.
			ExistsKind ans = recipe.Exists != ExistsKind.Ask ? recipe.Exists : control.ExistsForAll ?? ExistsKind.Ask;
			if (ans == ExistsKind.Ask)
			{
				// With no way to ask, the new file takes a number.
				if (control.AskExists == null)
				{
					ans = ExistsKind.AddNumber;
				}
				else
				{
					(ans, bool remember) = control.AskExists(dest);
					if (remember)
					{
						control.ExistsForAll = ans;
					}
				}
			}
			if (ans == ExistsKind.Skip)
			{
				return Finish(Verdict.Skipped, Path.GetFileName(dest) + " is already there, and it was left alone.");
			}
			if (ans == ExistsKind.Replace)
			{
				recycleExisting = true;
			}
			else
			{
				dest = Numbered(dest);
			}
		}
		else if (replaceOriginal && File.Exists(dest) && !dest.Equals(info.Path, StringComparison.OrdinalIgnoreCase))
		{
			// A file of the recipe's own name that is not the one being replaced: never overwrite the neighbour.
			dest = Numbered(dest);
		}

		// Room for the estimate plus a margin, before anything is encoded.
		long free = FreeSpaceOf(dest);
		// The margin is 15% over the estimate plus 20 MB. Example: a 100 MB estimate needs 135 MB
		// free.
		long needed = (long)(plan.PredictedBytes * 1.15) + 20_000_000;
		// A result of -1 means the free space could not be found, so the check is skipped rather
		// than treated as a full drive.
		if (free >= 0 && free < needed)
		{
			return Finish(Verdict.Failed, $"There is not enough free space on {Path.GetPathRoot(Path.GetFullPath(dest))} : about {Fmt.Size(needed)} is needed and {Fmt.Size(free)} is free.");
		}

		string part = dest + ".squeeze-part";
		started?.Invoke(part);
		// Any leftover part file from an earlier run is removed first, so its size is never read
		// as this attempt's size.
		TryDelete(part);

		long bitrate = plan.VideoBitrate;
		// Retries happen only for a fixed size that is a hard limit and can be reached. Soft or
		// impossible targets get one encode.
		bool strict = plan.FixedSize && !plan.SoftLimit && !plan.Impossible;

		long size = 0;
		TimeSpan encodeTime = TimeSpan.Zero;
		TimeSpan cpuTime = TimeSpan.Zero;
		bool fellBack = false;
		bool raised = false;
		// Up to three attempts, and more than one only when the size is a hard limit: over it, the rate is brought down by the overshoot; well under it, raised once.
		for (int attempt = 1; ; attempt++)
		{
			int shown = attempt;
			result.Attempts = attempt;
			Encoded enc = await Encode(plan.Args(part, videoBitrate: bitrate), plan.Duration, control, control.Token, (fraction, speed, fps) =>
				report?.Invoke(new Progress { Fraction = fraction, Speed = speed, Fps = fps, Attempt = shown, Stage = shown == 1 ? "" : shown == 2 ? "Second attempt, to land under the limit" : "Third attempt" }));
			encodeTime += enc.Took;
			cpuTime += enc.Cpu;

			// The checks run after the encode returns, because a cancel or skip kills ffmpeg, and
			// its nonzero exit code must not be taken as an encoder failure.
			if (control.Cancelled || control.SkipCurrent)
			{
				TryDelete(part);
				// Skip counts as the user's choice only when a full cancel was not also asked for.
				bool byUser = control.SkipCurrent && !control.Cancelled;
				// The skip flag is cleared so that it does not carry over to the next item.
				control.SkipCurrent = false;
				return Finish(byUser ? Verdict.Skipped : Verdict.Cancelled, byUser ? "Skipped by you." : "Cancelled.");
			}
			if (enc.Code != 0)
			{
				// When the graphics card's encoder fails, the same settings go through the software encoder once.
				TryDelete(part);
				if (plan.Encoder.Hardware && !fellBack)
				{
					Enc soft = Encoders.Pick(recipe.Codec, HardwareKind.Software, plan.TenBit);
					if (soft != null)
					{
						fellBack = true;
						Log.Write($"{plan.Encoder.Id} failed on {item.Name} ({enc.Error}); using {soft.Id} instead.");
						result.Notes.Add("The graphics card's encoder stopped (" + Why(enc.Error).TrimEnd('.') + "), so the software encoder was used instead.");
						Recipe r = recipe.Clone();
						r.Hardware = HardwareKind.Software;
						// The measured rate is left out here, because it was taken with the
						// hardware encoder and does not fit the software one.
						plan = Plan.Make(info, r, item.Edits);
						if (plan.Problem != null)
						{
							return Finish(Verdict.Failed, plan.Problem);
						}
						result.Plan = plan;
						result.Encoder = plan.Encoder.Label;
						bitrate = plan.VideoBitrate;
						// Setting the count to zero makes the loop's increment start the software
						// run at attempt 1, so it gets its own three attempts. The fellBack flag
						// stops a second fallback.
						attempt = 0;
						continue;
					}
				}
				Log.Write("Encode failed on " + info.Path + ": " + enc.Error);
				return Finish(Verdict.Failed, Why(enc.Error));
			}

			size = new FileInfo(part).Length;
			if (!strict || attempt >= 3)
			{
				break;
			}
			// Sound and container overhead are taken as they are; only the video share is scaled.
			long rest = Math.Min(size / 2, plan.AudioBytes + plan.OverheadBytes);
			long video = Math.Max(1, size - rest);
			if (size > plan.LimitBytes)
			{
				// Over the limit: try again lower, unless the rate would fall below the floor.
				bitrate = (long)(bitrate * ((plan.LimitBytes * 0.965 - rest) / video));
				if (bitrate >= 20_000)
				{
					continue;
				}
			}
			// Raised once, only when well under the limit and the video came in below the rate asked for.
			if (raised || !(size < plan.LimitBytes * 0.90 && bitrate < info.VideoBitrate * 0.9 && video * 8.0 / plan.Duration < bitrate * 0.93))
			{
				break;
			}
			raised = true;
			// The raise is capped at one and a half times the old rate and also aimed at 95.5% of
			// the limit, a little lower than the 96.5% used when coming down.
			bitrate = (long)Math.Min(bitrate * 1.5, bitrate * ((plan.LimitBytes * 0.955 - rest) / video));
		}

		// Speed is the seconds of film encoded per second of wall time, added up over all
		// attempts.
		result.Speed = encodeTime.TotalSeconds > 0 ? plan.Duration * result.Attempts / encodeTime.TotalSeconds : 0;
		// This is CPU time as a share of all cores. Example: 40 s of CPU over 10 s of encoding on
		// 8 cores gives 50%.
		result.CpuPercent = encodeTime.TotalSeconds > 0 ? cpuTime.TotalSeconds / (encodeTime.TotalSeconds * Environment.ProcessorCount) * 100 : 0;

		// Checked before anything is replaced.
		report?.Invoke(new Progress { Fraction = 1, Stage = "Checking the result plays" });
		string broken;
		try
		{
			// The slow decode of the whole file runs only when the original is about to be
			// replaced.
			broken = await Verify(part, plan, thorough: replaceOriginal, control.Token);
		}
		catch (OperationCanceledException)
		{
			TryDelete(part);
			return Finish(Verdict.Cancelled, "Cancelled.");
		}
		if (broken != null)
		{
			TryDelete(part);
			Log.Write("Result of " + info.Path + " failed its check: " + broken);
			return Finish(Verdict.Failed, "Nothing was saved: " + broken + ".");
		}

		result.After = size;
		result.TargetMissed = plan.FixedSize && !plan.SoftLimit && size > plan.LimitBytes;
		// With an edit, a result no smaller than the original is still kept.
		if (size >= info.Bytes && !item.Edits.Any)
		{
			// Nothing came out smaller, so the original is kept. An edit is the exception, because the point of that run was the cut, not the size.
			TryDelete(part);
			result.After = info.Bytes;
			return Finish(Verdict.Kept, $"The result came out at {Fmt.Size(size)}, no smaller than the original ({Fmt.Size(info.Bytes)}), so it was discarded and the original kept.");
		}

		try
		{
			// The times are copied onto the part file before the move, so the saved file carries
			// them over.
			File.SetCreationTimeUtc(part, info.FileCreated);
			File.SetLastWriteTimeUtc(part, info.Modified);
			if (replaceOriginal)
			{
				string failed = RecycleBin.Send(info.Path);
				if (failed != null)
				{
					// The original could not be moved aside, so it is never deleted: the result is saved beside it instead.
					dest = Destination(info.Path, new Recipe { Output = OutputKind.Beside, Suffix = recipe.Suffix.Length > 0 ? recipe.Suffix : "-squeezed", Container = recipe.Container });
					if (File.Exists(dest))
					{
						dest = Numbered(dest);
					}
					result.Notes.Add("The original was not replaced (" + failed.TrimEnd('.') + "); the result is beside it.");
				}
				else
				{
					result.ReplacedOriginal = true;
				}
			}
			else if (recycleExisting && File.Exists(dest))
			{
				// The existing file goes to the Recycle Bin; when it will not go, the result takes a number instead.
				string failed = RecycleBin.Send(dest);
				if (failed != null)
				{
					dest = Numbered(dest);
				}
			}
			// The name is checked once more just before the move, since another file may have
			// taken it during the encode.
			if (File.Exists(dest))
			{
				dest = Numbered(dest);
			}
			File.Move(part, dest);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// The part file is deleted on failure. The original is either still in place or
			// already in the Recycle Bin, never deleted for good.
			TryDelete(part);
			return Finish(Verdict.Failed, "The result could not be saved: " + ex.Message);
		}

		result.Output = dest;
		if (result.TargetMissed && !plan.Impossible)
		{
			result.Notes.Add($"After three attempts the result is still {Fmt.Mb(size)}, over the limit of {Fmt.Mb(plan.LimitBytes)}.");
		}
		return Finish(Verdict.Done);
	}

	/// <summary>Encodes a short clip from part of the film, for judging quality before committing to the rest. Returns the file and the bit rate it measured, or an error.</summary>
	public static async Task<(string file, long videoBitrate, string error)> Sample(Plan plan, double at, double seconds, CancellationToken cancel, Action<double> progress = null)
	{
		// The start is clamped so that the clip stays inside the planned range. When the range is
		// shorter than the clip, it starts at plan.Start.
		at = Math.Clamp(at, plan.Start, Math.Max(plan.Start, plan.Start + plan.Duration - seconds));
		seconds = Math.Min(seconds, plan.Duration);
		string dest = Paths.NewTemp(plan.Recipe.Extension);
		Encoded enc = await Encode(plan.Args(dest, sample: (at, seconds)), seconds, null, cancel, (f, _, _) => progress?.Invoke(f));
		cancel.ThrowIfCancellationRequested();
		if (enc.Code != 0 || !File.Exists(dest))
		{
			TryDelete(dest);
			return (null, 0, Why(enc.Error));
		}
		long size = new FileInfo(dest).Length;
		// About 1500 bytes are taken off as container overhead before bytes become bits per
		// second. Example: 751,500 bytes over 3 s gives 2,000,000 bit/s.
		long video = (long)(Math.Max(0, size - 1500) * 8.0 / seconds);
		return (dest, video, "");
	}

	/// <summary>The video bit rate a recipe actually produces for this file, measured from short samples and taken slightly low.</summary>
	public static async Task<long> Measure(Plan plan, CancellationToken cancel)
	{
		// Short films are sampled once at the start, longer ones at two places in the middle.
		double piece = Math.Min(3, plan.Duration / 2);
		double[] where = plan.Duration < 8 ? [plan.Start] : [plan.Start + plan.Duration * 0.22, plan.Start + plan.Duration * 0.68];
		long bits = 0;
		double secs = 0;
		foreach (double at in where)
		{
			(string file, long videoBitrate, _) = await Sample(plan, at, piece, cancel);
			if (file == null)
			{
				// If any sample fails, the result is 0, which means no measurement.
				return 0;
			}
			TryDelete(file);
			bits += (long)(videoBitrate * piece);
			secs += piece;
		}
		// The average is taken 7% low. Example: 2,000,000 bit/s becomes 1,860,000.
		return secs > 0 ? (long)(bits / secs * 0.93) : 0;
	}
}
