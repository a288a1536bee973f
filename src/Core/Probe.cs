/*
 * Reads a media file by running ffprobe with JSON output and fills a MediaInfo with its container,
 * timing, picture, audio and subtitle details. Read checks the file on disk, runs the engine and
 * hands the parsed JSON to Fill; every failure along the way ends as a plain sentence in Problem
 * rather than an exception. Num, Str, Tag and Ratio read loosely typed JSON and fall back to 0 or
 * "". Reason turns the engine's error text into such a sentence. Frame builds an ffmpeg filter
 * chain and returns one encoded picture.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Squeeze.Core;

/// <summary>Reads a file with ffprobe and turns the answer into something Squeeze can use and explain.</summary>
public static class Probe
{
    /// <summary>
    /// ffprobe writes many numbers as strings, such as "48000", so both forms are accepted; a
    /// missing or unparsable value gives 0.
    /// </summary>
    static double Num(JsonElement e, string name) => e.TryGetProperty(name, out var v)
        ? v.ValueKind == JsonValueKind.Number ? v.GetDouble()
        : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0
        : 0;

    /// <summary>
    /// A missing or non-string value gives "".
    /// </summary>
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>Container tags carry every spelling: location, com.apple.quicktime.location.ISO6709, and so on.</summary>
    static string Tag(JsonElement e, params string[] names)
    {
        // Names match case-insensitively, and the outer loop runs over the tags, so the first
        // matching tag in the file wins, not the first name given.
        if (!e.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Object) return "";
        foreach (var p in tags.EnumerateObject())
            foreach (var n in names)
                if (p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) return p.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// "30000/1001" gives about 29.97 and "25" gives 25; "0/0" fails both parses and gives 0.
    /// </summary>
    static double Ratio(string r)
    {
        var p = r.Split('/');
        if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                          && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && b > 0) return a / b;
        return double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>ffprobe reports "mov,mp4,m4a,3gp,3g2,mj2", so the extension decides which name a person expects.</summary>
    static string ContainerName(string formatName, string path)
    {
        // The extension picks between names that share one ffprobe format, so "mov,mp4,..." with
        // ".mov" gives "MOV"; an unknown format shows its first listed name in capitals.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (formatName.Contains("matroska"))
            return ext == ".webm" ? "WebM" : "MKV";
        if (formatName.Contains("mp4"))
            return ext == ".mov" || ext == ".qt" ? "MOV" : ext == ".m4v" ? "M4V" : ext == ".3gp" || ext == ".3g2" ? "3GP" : "MP4";
        return formatName switch
        {
            "avi" => "AVI",
            "asf" => "WMV",
            "mpegts" => "MPEG-TS",
            "mpeg" => "MPEG",
            "flv" => "FLV",
            "ogg" => "OGG",
            _ => formatName.Split(',')[0].ToUpperInvariant()
        };
    }

    /// <summary>
    /// Subtitle codecs whose name is listed here are marked as text; any other codec is not.
    /// </summary>
    static readonly string[] TextSubs = ["subrip", "srt", "ass", "ssa", "mov_text", "webvtt", "text", "eia_608"];

    /// <summary>
    /// The engine's own wording is seldom useful to a person ("video.mp4: moov atom not found").
    /// Turn it into something a person can act on. Wording that is not recognised stays in the message.
    /// </summary>
    public static string Reason(string engineSays, long bytes)
    {
        // Checks run in order and the first match wins, with an empty file decided before any
        // wording is looked at.
        var s = engineSays.ToLowerInvariant();
        if (bytes == 0) return "The file is empty.";
        if (s.Contains("moov atom not found")) return "The file is cut off or was never finished: the index every MP4 or MOV needs is missing.";
        if (s.Contains("permission denied")) return "Windows will not let Squeeze read this file.";
        if (s.Contains("no such file")) return "The file is no longer there.";
        if (s.Contains("invalid data found") || s.Contains("could not find codec parameters") || s.Contains("error reading header") || s.Contains("ebml header parsing failed") || s.Contains("invalid argument"))
            return "This is not a video Squeeze can read: the file is damaged, cut off, or not a video at all.";
        // Unrecognised text is kept, trimmed and ending in one full stop; with no text at all the
        // sentence stops at "read.".
        return "The file could not be read" + (engineSays.Length > 0 ? ": " + engineSays.Trim().TrimEnd('.') + "." : ".");
    }

    public static MediaInfo Read(string path, CancellationToken cancel = default)
    {
        // The same object is returned on every path; Problem stays null only when the file was
        // read fully.
        var info = new MediaInfo { Path = path };
        Proc.Result res;
        try
        {
            var fi = new FileInfo(path);
            // The size and existence checks come first, so a missing or empty file never starts
            // the engine.
            if (!fi.Exists) { info.Problem = "The file is no longer there."; return info; }
            info.Bytes = fi.Length;
            info.Modified = fi.LastWriteTimeUtc;
            info.FileCreated = fi.CreationTimeUtc;
            if (info.Bytes == 0) { info.Problem = "The file is empty."; return info; }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { info.Problem = "Windows will not let Squeeze read this file."; return info; }
        try
        {
            // Blocks until ffprobe ends, is cancelled or passes 60 seconds; "-v error" keeps
            // stderr to errors only.
            res = Proc.Run(Paths.Ffprobe, ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path],
                           cancel, timeoutMs: 60_000).GetAwaiter().GetResult();
        }
        catch (FileNotFoundException e) { info.Problem = e.Message; return info; }   // the engine itself is missing: that is ours, not the file's
        // A non-zero exit, or output too short to hold JSON, is explained from the engine's error
        // text.
        if (res.Code != 0 || res.Out.Length < 10)
        {
            info.Problem = Reason(res.LastError, info.Bytes);
            return info;
        }
        try
        {
            using var doc = JsonDocument.Parse(res.Out);
            Fill(info, doc.RootElement);
        }
        catch (JsonException) { info.Problem = "The file could not be read."; return info; }
        // ffprobe can still exit 0 and print the complaint to stderr (a truncated MP4 is readable until something needs the index).
        if (info.Problem == null && res.Err.Contains("moov atom not found", StringComparison.OrdinalIgnoreCase))
            info.Problem = Reason(res.Err, info.Bytes);
        return info;
    }

    static void Fill(MediaInfo info, JsonElement root)
    {
        // Without a "format" object there is nothing to describe.
        if (!root.TryGetProperty("format", out var fmt)) { info.Problem = "This is not a video Squeeze can read."; return; }

        info.Container = ContainerName(Str(fmt, "format_name"), info.Path);
        info.Duration = Num(fmt, "duration");
        info.Bitrate = (long)Num(fmt, "bit_rate");
        info.CreationTime = Tag(fmt, "creation_time", "com.apple.quicktime.creationdate", "date");
        // Beyond the known location tags, any tag whose name contains "location" or "xyz" counts
        // as a location.
        info.HasLocation = Tag(fmt, "location", "location-eng", "com.apple.quicktime.location.ISO6709", "com.android.capture.location").Length > 0
                           || (fmt.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object
                               && tags.EnumerateObject().Any(t => t.Name.Contains("location", StringComparison.OrdinalIgnoreCase)
                                                               || t.Name.Contains("xyz", StringComparison.OrdinalIgnoreCase)));

        // Only the first video stream not flagged attached_pic is used, so cover art is skipped;
        // audio takes its bit rate from the stream or else the BPS tag.
        JsonElement? video = null;
        if (root.TryGetProperty("streams", out var streams))
            foreach (var s in streams.EnumerateArray())
            {
                var type = Str(s, "codec_type");
                var attached = s.TryGetProperty("disposition", out var dp) && Num(dp, "attached_pic") != 0;
                if (type == "video" && !attached && video == null) video = s;
                else if (type == "audio")
                    info.Audio.Add(new AudioTrack
                    {
                        Index = info.Audio.Count,            // position among audio streams: what -map 0:a:N and -disposition:a:N count in
                        Codec = Str(s, "codec_name"),
                        Channels = (int)Num(s, "channels"),
                        SampleRate = (int)Num(s, "sample_rate"),
                        Bitrate = (long)Num(s, "bit_rate") is var b && b > 0 ? b : (long)Ratio(Tag(s, "BPS", "BPS-eng")),
                        Language = Tag(s, "language"),
                        Title = Tag(s, "title", "handler_name"),
                    });
                else if (type == "subtitle")
                    info.Subtitles.Add(new SubtitleTrack
                    {
                        Index = info.Subtitles.Count,        // position among subtitle streams: what -map 0:s:N counts in
                        Codec = Str(s, "codec_name"),
                        Language = Tag(s, "language"),
                        Text = TextSubs.Contains(Str(s, "codec_name")),
                    });
            }

        // No usable picture stream is a problem even when sound is present.
        if (video is not { } v)
        {
            info.Problem = info.Audio.Count > 0 ? "There is no picture in this file, only sound." : "This is not a video Squeeze can read.";
            return;
        }

        info.VideoCodec = Str(v, "codec_name");
        info.PixFmt = Str(v, "pix_fmt");
        info.CodedWidth = (int)Num(v, "width");
        info.CodedHeight = (int)Num(v, "height");
        // Sizes under 16 pixels, including a missing 0, are refused.
        if (info.CodedWidth < 16 || info.CodedHeight < 16) { info.Problem = "The picture's size cannot be read from this file."; return; }

        // Bit depth is read from the pixel format name: "yuv420p10le" gives 10, and anything
        // unmatched counts as 8.
        info.BitDepth = info.PixFmt.Contains("p10") || info.PixFmt.Contains("10le") || info.PixFmt.Contains("p010") ? 10
                      : info.PixFmt.Contains("p12") || info.PixFmt.Contains("12le") ? 12
                      : info.PixFmt.Contains("p16") || info.PixFmt.Contains("16le") ? 16 : 8;
        var trc = Str(v, "color_transfer");
        // Only the PQ and HLG transfer curves count as HDR.
        info.Hdr = trc == "smpte2084" ? HdrKind.Pq : trc == "arib-std-b67" ? HdrKind.Hlg : HdrKind.None;
        var order = Str(v, "field_order");
        // Any mixed or top/bottom field order counts as interlaced; progressive or missing does
        // not.
        info.Interlaced = order is "tt" or "bb" or "tb" or "bt";

        if (v.TryGetProperty("side_data_list", out var side))
            foreach (var d in side.EnumerateArray())
            {
                // The turn is negated and rounded to a quarter turn, then folded into 0 to 270: a
                // rotation of 90 gives -90 and becomes 270, a rotation of -90 gives 90.
                if (d.TryGetProperty("rotation", out _)) info.Rotation = (int)Math.Round(-Num(d, "rotation") / 90) * 90 % 360 is var r ? (r + 360) % 360 : 0;
                // A present profile is raised to at least 1, so its presence always shows.
                if (d.TryGetProperty("dv_profile", out _)) info.DolbyVisionProfile = Math.Max(1, (int)Num(d, "dv_profile"));
            }
        // The tag is consulted only when side data gave no turn; "-90" becomes 270.
        if (info.Rotation == 0 && int.TryParse(Tag(v, "rotate"), out var rot)) info.Rotation = (rot % 360 + 360) % 360;  // old MOV files keep it as a tag

        // display size comes from the pixel aspect ratio; phones record non-square pixels and would otherwise squash
        var sar = Ratio(Str(v, "sample_aspect_ratio").Replace(':', '/'));
        // A missing, zero or nearly square ratio within 1% is taken as square.
        if (sar <= 0 || Math.Abs(sar - 1) < 0.01) sar = 1;
        // Example: 1440x1080 with a 4:3 pixel ratio gives 1920x1080, and a 90 turn below swaps
        // that to 1080x1920.
        int w = (int)Math.Round(info.CodedWidth * sar), h = info.CodedHeight;
        if (info.Rotation is 90 or 270) (w, h) = (h, w);
        info.Width = w; info.Height = h;

        var r_frame = Str(v, "r_frame_rate");      // what the frames are spaced at
        var avg = Str(v, "avg_frame_rate");        // what the stream actually delivered per second
        var fRate = Ratio(r_frame);
        var aRate = Ratio(avg);
        // Each rate fills in for the other when one is missing.
        if (aRate <= 0) aRate = fRate;
        if (fRate <= 0) fRate = aRate;
        // Variable when the two rates differ by more than 0.5% of the average, or the nominal rate
        // is above 240: 30 against 29.5 differs by 1.7%, so Fps becomes 29.5.
        info.Vfr = aRate > 0 && fRate > 0 && (Math.Abs(fRate - aRate) / aRate > 0.005 || fRate > 240);
        info.Fps = info.Vfr ? aRate : fRate;
        // A base rate is kept only for variable video whose nominal rate is between 10 and 61 and
        // not below the average.
        info.BaseFps = info.Vfr && fRate is >= 10 and <= 61 && fRate >= aRate ? fRate : 0;
        // The exact ratio text, such as "30000/1001", is kept only for constant-rate video.
        info.FpsRatio = info.Vfr || fRate <= 0 ? "" : r_frame;
        // An impossible rate is replaced by 30 and treated as variable.
        if (info.Fps <= 0 || info.Fps > 1000) { info.Fps = 30; info.Vfr = true; info.FpsRatio = ""; }

        // Duration falls back from the container to the video stream, then to the MKV tag.
        if (info.Duration <= 0) info.Duration = Num(v, "duration");
        // MKV usually stores it as a tag, to nine decimals; a TimeSpan takes no more than seven.
        if (info.Duration <= 0 && TimeSpan.TryParse(System.Text.RegularExpressions.Regex.Replace(Tag(v, "DURATION", "DURATION-eng"), @"(\.\d{7})\d+$", "$1"), CultureInfo.InvariantCulture, out var dur))
            info.Duration = dur.TotalSeconds;
        if (info.Duration <= 0) { info.Problem = "The file does not say how long the video is, which usually means it is cut off or damaged."; return; }
        // Example: 10,000,000 bytes over 80 seconds gives 1,000,000 bits per second.
        if (info.Bitrate <= 0) info.Bitrate = (long)(info.Bytes * 8 / info.Duration);

        // The video rate comes from the stream, then its BPS tag, then the total minus the audio,
        // where an audio track of unknown rate counts as 128 kbps, floored at 0.
        info.VideoBitrate = (long)Num(v, "bit_rate") is var vb && vb > 0 ? vb : (long)Ratio(Tag(v, "BPS", "BPS-eng"));
        if (info.VideoBitrate <= 0) info.VideoBitrate = Math.Max(0, info.Bitrate - info.Audio.Sum(a => a.Bitrate > 0 ? a.Bitrate : 128_000));
    }

    /// <summary>One picture from the video, scaled to fit inside the given box.</summary>
    public static Task<byte[]> Frame(MediaInfo info, double at, int maxWidth, int maxHeight, CancellationToken cancel = default, bool exact = false)
    {
        // A negative time is clamped to 0 and written with up to three decimals; only the first
        // video stream and one frame are taken.
        var args = new List<string> { "-v", "error", "-nostdin", "-ss", Math.Max(0, at).ToString("0.###", CultureInfo.InvariantCulture), "-i", info.Path,
                 "-map", "0:v:0", "-frames:v", "1" };
        // Each side is capped at the smaller of the box and the source, so the picture is never
        // enlarged; the aspect is kept and both sides come out even.
        var chain = $"scale=w='min({maxWidth},iw)':h='min({maxHeight},ih)':force_original_aspect_ratio=decrease:force_divisible_by=2";
        // Non-square pixels are first stretched to the shown size, as the plan does, or the picture
        // would come out squashed once it is marked square below. A turn keeps the pixel count.
        if (info.Width * info.Height != info.CodedWidth * info.CodedHeight) chain = $"scale={info.Width}:{info.Height}," + chain;
        // Tone mapping goes in front of every scale, so it runs first.
        if (info.Hdr != HdrKind.None) chain = Plan.ToneMapFor(info) + "," + chain;
        // setsar=1 marks the result square; the image goes to stdout as PNG when exact, otherwise
        // as JPEG.
        args.AddRange(["-vf", chain + ",setsar=1", "-f", "image2pipe", "-c:v", exact ? "png" : "mjpeg"]);
        // Sets the JPEG quality level; PNG takes no such option.
        if (!exact) args.AddRange(["-q:v", "3"]);
        args.Add("-");
        // The returned bytes are whatever ffmpeg writes to stdout.
        return Proc.RunBytes(Paths.Ffmpeg, args, cancel);
    }
}
