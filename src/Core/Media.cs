using System.IO;
using System.Text.Json;

namespace Squeeze.Core;

/// <summary>One audio track of an input file.</summary>
public sealed class AudioTrack {
	/// <summary>
	/// Not the position within Audio; the global index counts video and subtitle streams too.
	/// </summary>
	public int Index;        // ffprobe's global stream index: what -map 0:N takes
	public string Codec = "", Language = "", Title = "";
	public int Channels, SampleRate;
	public long Bitrate;     // 0 = the container didn't say
}

public sealed class SubtitleTrack {
	/// <summary>
	/// Global ffprobe stream index, as for audio tracks.
	/// </summary>
	public int Index;
	public string Codec = "", Language = "";
	/// <summary>
	/// Image-based subtitles are false here.
	/// </summary>
	public bool Text;        // SRT/ASS/VTT
}

/// <summary>What ffprobe says about a file.</summary>
public sealed class MediaInfo {
	public string Path = "", Container = "";
	public long Bytes;
	public double Duration;       // seconds
	public long Bitrate;          // bits per second, overall
	/// <summary>
	/// Can differ from the displayed size, for example through rotation or a non-square sample
	/// aspect.
	/// </summary>
	public int CodedWidth, CodedHeight;    // what the bitstream says
	public int Width, Height;              // the displayed size
	public int Rotation;                   // degrees clockwise the file wants played at
	public string VideoCodec = "", PixFmt = "";
	public double Fps;            // r_frame_rate - the header's guess; unreliable on VFR and interlaced
	public double BaseFps;        // the frame rate the content was authored on
	public string FpsRatio = "";  // exact rational, e.g. "30000/1001"
	public bool Vfr;              // variable frame rate
	/// <summary>
	/// Zero means unknown, so callers must fall back to Bitrate or an estimate.
	/// </summary>
	public long VideoBitrate;     // the video stream's own, where the container says; 0 otherwise
	public int BitDepth = 8;
	public HdrKind Hdr;
	public int DolbyVisionProfile;   // 0 = not Dolby Vision
	public bool Interlaced;
	public bool HasLocation;
	public DateTime Modified, FileCreated;

	/// <summary>Why the file can't be read; null when it can.</summary>
	public string? Problem;
	/// <summary>
	/// A file counts as readable exactly when no problem was recorded.
	/// </summary>
	public bool Readable => Problem is null;

	/// <summary>
	/// Widened to long before multiplying so large frames cannot overflow int.
	/// </summary>
	public long Pixels => (long)Width * Height;

	/// <summary>A display name: letters for the codecs people know, the codec's own name otherwise.</summary>
	public string CodecLabel => VideoCodec switch {
		"h264" => "H.264", "hevc" => "HEVC", "av1" => "AV1", "vp9" => "VP9", "vp8" => "VP8",
		"mpeg4" => "MPEG-4", "msmpeg4v3" => "MS MPEG-4", "wmv1" or "wmv2" or "wmv3" or "vc1" => "WMV",
		"mpeg2video" => "MPEG-2", "mjpeg" => "Motion JPEG", "prores" => "ProRes",
		"" => "", _ => VideoCodec.ToUpperInvariant() };

	/// <summary>The HDR label - empty for SDR, which is the common case.</summary>
	public string HdrLabel => Hdr switch {
		HdrKind.Pq => DolbyVisionProfile > 0 ? "HDR (Dolby Vision)" : "HDR10",
		HdrKind.Hlg => DolbyVisionProfile > 0 ? "HDR (Dolby Vision, HLG)" : "HDR (HLG)",
		_ => "" };

	public List<AudioTrack> Audio = [];
	public List<SubtitleTrack> Subtitles = [];
	public string CreationTime = "";   // what the container carried, when there was one
}
