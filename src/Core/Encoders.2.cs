using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Squeeze.Core;

public static class Encoders {
	/// <summary>Everything we use, in order of preference within each codec.</summary>
	public static readonly Enc[] All = [
		new Enc("h264_nvenc", Codec.H264, "h264_nvenc", true, "nvenc", "NVIDIA graphics card"),
		new Enc("h264_qsv", Codec.H264, "h264_qsv", true, "qsv", "Intel graphics"),
		new Enc("h264_amf", Codec.H264, "h264_amf", true, "amf", "AMD graphics card"),
		new Enc("h264_mf_hw", Codec.H264, "h264_mf", true, "mf", "Graphics card, through Windows"),
		new Enc("h264_mf", Codec.H264, "h264_mf", false, "mf", "Windows' own encoder (software)"),
		new Enc("hevc_nvenc", Codec.Hevc, "hevc_nvenc", true, "nvenc", "NVIDIA graphics card"),
		new Enc("hevc_qsv", Codec.Hevc, "hevc_qsv", true, "qsv", "Intel graphics"),
		new Enc("hevc_amf", Codec.Hevc, "hevc_amf", true, "amf", "AMD graphics card"),
		new Enc("hevc_mf_hw", Codec.Hevc, "hevc_mf", true, "mf", "Graphics card, through Windows"),
		new Enc("hevc_mf", Codec.Hevc, "hevc_mf", false, "mf", "Windows' own encoder (software)"),
		new Enc("av1_nvenc", Codec.Av1, "av1_nvenc", true, "nvenc", "NVIDIA graphics card"),
		new Enc("av1_qsv", Codec.Av1, "av1_qsv", true, "qsv", "Intel graphics"),
		new Enc("av1_amf", Codec.Av1, "av1_amf", true, "amf", "AMD graphics card"),
		new Enc("av1_mf_hw", Codec.Av1, "av1_mf", true, "mf", "Graphics card, through Windows"),
		new Enc("libsvtav1", Codec.Av1, "libsvtav1", false, "svt", "SVT-AV1 (software, comes with Squeeze)"),
		new Enc("libvpx-vp9", Codec.Vp9, "libvpx-vp9", false, "vpx", "libvpx (software, comes with Squeeze)")];

	static Dictionary<string, EncState> _states = [];
	/// <summary>AAC through Windows is not in every ffmpeg build.</summary>
	public static bool AacWorks { get; private set; }
	/// <summary>libopus is not in every ffmpeg build either.</summary>
	public static bool OpusWorks { get; private set; }
	public static bool Ready { get; private set; }
	public static bool Testing { get; private set; }
	public static bool TestedRemotely { get; private set; }

	public static event Action? Changed;

	/// <summary>
	/// Unknown ids get a fresh non-working state, so lookups before Detect finishes never throw.
	/// </summary>
	public static EncState State(Enc e) => _states.TryGetValue(e.Id, out var s) ? s : new EncState { Error = "Not tried yet." };
	public static bool Works(Enc e) => State(e).Works;
	public static bool Has(Codec c) => All.Any(e => e.Codec == c && Works(e));

	public static IEnumerable<Enc> Working(Codec c) => All.Where(e => e.Codec == c && Works(e));

	/// <summary>
	/// The one the job should use. <see cref="HardwareKind.Any"/> prefers the GPU and falls back
	/// to software; the other two keep to their kind. Null when no working encoder fits.
	/// </summary>
	public static Enc? Pick(Codec codec, HardwareKind want, bool tenBit = false) {
		// A ten-bit request drops encoders whose ten-bit trial failed, so Pick can return null
		// even while Has reports the codec working.
		var fit = Working(codec).Where(e => !tenBit || State(e).TenBit).ToList();
		return want switch {
			HardwareKind.Hardware => fit.FirstOrDefault(e => e.Hardware),
			HardwareKind.Software => fit.FirstOrDefault(e => !e.Hardware),
			_ => fit.FirstOrDefault(e => e.Hardware) ?? fit.FirstOrDefault()
		};
	}

	/// <summary>SM_REMOTESESSION (0x1000): non-zero when running in a Remote Desktop session.</summary>
	[DllImport("user32.dll")]
	static extern int GetSystemMetrics(int index);

	public static bool RemoteSession => GetSystemMetrics(0x1000) != 0;

	/// <summary>
	/// What the saved results are valid for: the Windows version, local or remote session,
	/// the ffmpeg binary and the display adapters with their driver versions.
	/// </summary>
	static string Signature() {
		var parts = new List<string> { Environment.OSVersion.Version.ToString(), RemoteSession ? "remote" : "local" };
		try {
			var fi = new FileInfo(Paths.Ffmpeg);
			// Size plus write time stands in for the binary's identity, so replacing ffmpeg
			// invalidates the cache.
			parts.Add(fi.Length + ":" + fi.LastWriteTimeUtc.Ticks); // a different ffmpeg is the thing that was judged
			// The display adapter device class; each numbered subkey is one adapter with its
			// driver description and version.
			using var cv = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
			foreach (var id in cv?.GetSubKeyNames() ?? []) {
				try {
					using var key = cv!.OpenSubKey(id);
					if (key?.GetValue("DriverDesc") is string n) parts.Add(n + " " + key.GetValue("DriverVersion"));
				} catch (System.Security.SecurityException) {
				}
			}
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
			// what we could read stands alone
		}
		// Partial reads still give a signature, so a machine whose registry refuses access keeps
		// matching its own earlier result.
		return string.Join("|", parts);
	}

	/// <summary>The display adapters with their driver versions; empty when the registry will not say.</summary>
	public static List<string> Adapters() {
		var names = new List<string>();
		try {
			using var cv = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
			foreach (var id in cv?.GetSubKeyNames() ?? []) {
				try {
					using var key = cv!.OpenSubKey(id);
					if (key?.GetValue("DriverDesc") is string n) names.Add($"{n} (driver {key.GetValue("DriverVersion")})");
				} catch (System.Security.SecurityException) {
				}
			}
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
			// what we could read stands alone
		}
		// Identical adapters with the same driver appear once.
		return names.Distinct().ToList();
	}

	/// <summary>
	/// Work out which encoders actually work on this PC. A list of encoders that ffmpeg was built
	/// with is not an answer: a build will list NVENC while the machine has no matching driver.
	/// So we encode half a second of test pattern and see.
	///
	/// The result is saved against the signature (Windows version, session, ffmpeg, GPUs and
	/// drivers) and reused until that changes, or until a forced retest.
	///
	/// At most two encoders are tested at a time.
	/// </summary>
	public static async Task Detect(Db? data, bool force = false, CancellationToken cancel = default) {
		// A second call while a test is running returns at once without waiting, so callers must
		// watch Changed rather than the returned task for the result.
		if (Testing) return;
		var signature = Signature();
		// A cached result counts only when its signature matches and it holds at least one state;
		// an empty saved set forces a fresh test rather than leaving every encoder at "Not tried
		// yet."
		if (!force && data?.GetState<Saved>("encoders") is { Signature: var s, States.Count: > 0 } saved && s == signature) {
			_states = saved.States;
			AacWorks = saved.Aac;
			OpusWorks = saved.Opus;
			TestedRemotely = saved.Remote;
			Ready = true;
			Changed?.Invoke();
			return;
		}
		Testing = true;
		Changed?.Invoke();
		try {
			var states = new Dictionary<string, EncState>();
			// The audio probes below run outside this gate, so up to four ffmpeg processes can be
			// alive at once.
			using var gate = new SemaphoreSlim(2); // no more than two at a time, ever
			var testing = All.Select(async e => {
				await gate.WaitAsync(cancel);
				try {
					var s = await Try(e, cancel);
					lock (states) states[e.Id] = s;
				} finally { gate.Release(); }
			}).ToList();
			var aac = TryAudio("aac_mf", cancel);
			var opus = TryAudio("libopus", cancel);
			await Task.WhenAll(testing);
			// States are swapped in whole only after every test finished; a cancellation leaves
			// the previous states, flags and Ready untouched.
			_states = states;
			AacWorks = await aac;
			OpusWorks = await opus;
			TestedRemotely = RemoteSession;
			Ready = true;
			data?.SetState("encoders", new Saved { Signature = signature, States = states, Aac = AacWorks, Opus = OpusWorks, Remote = TestedRemotely });
			// Every encoder in All has an entry here, since each test either stores a state or the
			// whole detect throws before reaching this line.
			Log.Write("Encoders: " + string.Join(", ", All.Select(e => e.Id + "=" + (states[e.Id].Works ? states[e.Id].TenBit ? "ok+10bit" : "ok" : "no")))
				+ ", aac_mf=" + (AacWorks ? "ok" : "no") + ", libopus=" + (OpusWorks ? "ok" : "no")
				+ (TestedRemotely ? " (tested in a Remote Desktop session)" : ""));
		} finally {
			Testing = false;
			Changed?.Invoke();
		}
	}

	static async Task<(bool Ok, string Error)> Encode(Enc e, bool fixedSize, bool tenBit, CancellationToken cancel) {
		// Zero selects the quality-driven mode; 800000 is the fixed-bitrate trial.
		int br = fixedSize ? 800000 : 0;
		var args = new List<string> { "-v", "error", "-nostdin",
			"-f", "lavfi", "-i", "testsrc2=size=640x360:rate=30", "-t", "0.5",
			"-vf", "format=" + Plan.PixelFormat(e, tenBit) };
		args.AddRange(Plan.VideoArgs(e, br, Plan.QualityValue(e, QualityLevel.Balanced), SpeedKind.Fast, tenBit, 30));
		args.AddRange(["-f", "null", "-"]);
		// The 30000 ms limit stops a hung driver from blocking its gate slot forever.
		var r = await Proc.Run(Paths.Ffmpeg, args, cancel, 30000, keep: true);
		return (r.Code == 0, r.Code == 0 ? "" : r.LastError);
	}

	static async Task<EncState> Try(Enc e, CancellationToken cancel) {
		var s = new EncState();
		try {
			// 640x360 is well above every encoder's minimum, so a failure here is real.
			var quality = await Encode(e, fixedSize: false, tenBit: false, cancel);
			if (!quality.Ok) { s.Error = Short(quality.Error); return s; }
			// An encoder that accepts quality mode but refuses a fixed bitrate is no use
			// either: either mode failing disqualifies the encoder whole.
			var size = await Encode(e, fixedSize: true, tenBit: false, cancel);
			if (!size.Ok) { s.Error = Short(size.Error); return s; }
			s.Works = true;
			// VP9 is never given a ten-bit trial, so its TenBit stays false.
			if (e.Codec is Codec.H264 or Codec.Hevc or Codec.Av1)
				s.TenBit = (await Encode(e, false, tenBit: true, cancel)).Ok;
		} catch (OperationCanceledException) {
			// Cancellation must escape so Detect stops; any other failure only marks this encoder
			// as not working.
			throw;
		} catch (Exception ex) {
			s.Error = ex.Message;
		}
		return s;
	}

	/// <summary>Half a second of a stereo sine tone through the given audio encoder.</summary>
	static async Task<bool> TryAudio(string encoder, CancellationToken cancel) {
		try {
			var r = await Proc.Run(Paths.Ffmpeg, [
				"-v", "error", "-nostdin", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000",
				"-t", "0.5", "-ac", "2", "-c:a", encoder, "-b:a", "128k", "-f", "null", "-"], cancel, 30000, keep: true);
			return r.Code == 0;
		} catch (OperationCanceledException) { throw; } catch { return false; }
	}

	static string Short(string engineSays) {
		var s = (engineSays ?? "").Trim();
		// Strips a leading "[h264_nvenc @ 0x...] "-style prefix so the message reads on its own.
		int end = s.IndexOf("] ", StringComparison.Ordinal);
		if (s.StartsWith('[') && end > 0) s = s[(end + 2)..];
		// Messages over 160 characters are cut to 160 plus an ellipsis; an empty one becomes a
		// fixed explanation.
		return s.Length <= 160 ? s.Length == 0 ? "It did not produce a video." : s : s[..160] + "…";
	}

	/// <summary>Settings page: which codecs this PC has and on what.</summary>
	public static List<(string Label, string Value, bool Ok)> Summary() {
		List<(string, string, bool)> rows = [];
		foreach (var c in Enum.GetValues<Codec>()) {
			var works = Working(c).ToList();
			rows.Add((Recipe.CodecName(c),
				works.Count == 0 ? "No encoder on this PC" : string.Join("; ", works.Select(e => e.Label + (State(e).TenBit ? " (also 10-bit)" : ""))),
				works.Count > 0));
		}
		return rows;
	}

	/// <summary>
	/// Serialized into the database state store, so renaming properties orphans existing saved
	/// results.
	/// </summary>
	sealed class Saved {
		public string Signature { get; set; } = "";
		public Dictionary<string, EncState> States { get; set; } = [];
		public bool Aac { get; set; }
		public bool Opus { get; set; }
		public bool Remote { get; set; }
	}
}
