using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Squeeze.Core;

/// <summary>
/// The settings a video is squeezed with: how small, in what format, and where the result goes.
/// Stored as JSON in the settings, the presets, the history and the journal.
/// </summary>
public sealed class Recipe
{
    // Enums are written by name, so a preset file reads plainly and survives a reordered enum.
    // Properties come out in declaration order, so the same recipe always saves to the same text.
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public GoalKind Goal { get; set; }
    public QualityLevel Quality { get; set; } = QualityLevel.Balanced;
    public int Percent { get; set; } = 50;
    public double TargetMb { get; set; } = 25;
    public Codec Codec { get; set; }
    public ContainerKind Container { get; set; }
    public ResKind Resolution { get; set; }
    public int CustomWidth { get; set; } = 1920;
    public int CustomHeight { get; set; } = 1080;
    public FpsKind Fps { get; set; }
    public HardwareKind Hardware { get; set; }
    public SpeedKind Speed { get; set; } = SpeedKind.Balanced;
    public AudioKind Audio { get; set; }
    public int AudioKbps { get; set; } = 128;
    public TracksKind Tracks { get; set; }
    public bool Subtitles { get; set; } = true;
    public MetaKind Metadata { get; set; }
    public HdrChoice Hdr { get; set; }
    public OutputKind Output { get; set; }
    public string Suffix { get; set; } = "-squeezed";
    public string Folder { get; set; } = "";
    public ExistsKind Exists { get; set; }

    /// <summary>Decimal megabytes, as Fmt.Mb shows them and as a phone or a chat counts them.</summary>
    [JsonIgnore] public long TargetBytes => (long)Math.Round(TargetMb * 1_000_000);

    [JsonIgnore] public string Extension => Container switch { ContainerKind.Mkv => ".mkv", ContainerKind.Webm => ".webm", _ => ".mp4" };

    /// <summary>The short side the resolution choice allows; 0 for Keep, and for Custom, which has its own box.</summary>
    [JsonIgnore] public int MaxHeight => Resolution switch
    {
        ResKind.P2160 => 2160, ResKind.P1440 => 1440, ResKind.P1080 => 1080, ResKind.P720 => 720, ResKind.P480 => 480, _ => 0,
    };

    /// <summary>0 for Keep.</summary>
    [JsonIgnore] public double MaxFps => Fps switch { FpsKind.F60 => 60, FpsKind.F30 => 30, FpsKind.F24 => 24, _ => 0 };

    /// <summary>The goal in a few words: reads on its own as a history label, and at the start of a plan's note.</summary>
    [JsonIgnore] public string GoalLabel => Goal switch
    {
        GoalKind.Quality => Quality switch
        {
            QualityLevel.Identical => "Visually identical quality",
            QualityLevel.High => "High quality",
            QualityLevel.Small => "Small, lower quality",
            _ => "Balanced quality",
        },
        GoalKind.Percent => $"About {Percent}% of the size",
        _ => "Under " + TargetMb.ToString("0.##", CultureInfo.InvariantCulture) + " MB",
    };

    /// <summary>Empty or unreadable text gives the defaults, so a damaged setting never stops a start.</summary>
    public static Recipe Load(string json)
    {
        Recipe? r = null;
        if (!string.IsNullOrWhiteSpace(json))
            try { r = JsonSerializer.Deserialize<Recipe>(json, Json); }
            catch (JsonException) { }
        r ??= new Recipe();
        r.Suffix ??= "";
        r.Folder ??= "";
        r.Tidy();
        return r;
    }

    public string Save() => JsonSerializer.Serialize(this, Json);

    public Recipe Clone() => Load(Save());

    /// <summary>
    /// Puts right a combination the panel can make but no file can hold. The codec leads, since
    /// choosing one is what sets the file type: WebM holds only AV1 and VP9, and VP9 goes in WebM
    /// or MKV.
    /// </summary>
    public void Tidy()
    {
        Percent = Math.Clamp(Percent, 10, 90);
        if (Container == ContainerKind.Webm && Codec is Codec.H264 or Codec.Hevc) Container = ContainerKind.Mp4;
        if (Container == ContainerKind.Mp4 && Codec == Codec.Vp9) Container = ContainerKind.Webm;
    }

    /// <summary>The blanks a person must fill before these settings can run, each a whole sentence.</summary>
    public List<string> Problems()
    {
        var list = new List<string>();
        if (Output == OutputKind.Folder && Folder.Trim().Length == 0)
            list.Add("Choose the folder the results go in, or put them beside the originals.");
        // Without an ending, a result of the same file type would take its original's name.
        if (Output == OutputKind.Beside && Suffix.Trim().Length == 0)
            list.Add("Give the results' names an ending, such as -squeezed, so they do not take the originals' names.");
        return list;
    }

    /// <summary>Lines for the preset and history cards.</summary>
    public List<string> Describe()
    {
        var picture = new List<string> { CodecName(Codec) + " in " + ContainerName(Container) };
        if (Resolution == ResKind.Custom) picture.Add($"fit inside {CustomWidth} × {CustomHeight}");
        else if (MaxHeight > 0) picture.Add($"at most {MaxHeight}p");
        if (MaxFps > 0) picture.Add($"at most {MaxFps:0} fps");
        var lines = new List<string> { GoalLabel, string.Join(", ", picture) };
        lines.Add(Audio switch
        {
            AudioKind.Reencode => $"Sound re-encoded at {AudioKbps} kbps",
            AudioKind.Mono => "Sound in mono",
            AudioKind.Remove => "No sound",
            _ => "Sound kept where the file type allows",
        } + (Tracks == TracksKind.First && Audio != AudioKind.Remove ? ", first track only" : ""));
        lines.Add(Output switch
        {
            OutputKind.Folder => "Saved in " + Folder,
            OutputKind.Replace => "Replaces the originals (they go to the Recycle Bin)",
            _ => $"Saved beside the original, the name ending \"{Suffix}\"",
        });
        return lines;
    }

    public static string CodecName(Codec c) => c switch { Codec.Hevc => "HEVC", Codec.Av1 => "AV1", Codec.Vp9 => "VP9", _ => "H.264" };

    public static string ContainerName(ContainerKind c) => c switch { ContainerKind.Mkv => "MKV", ContainerKind.Webm => "WebM", _ => "MP4" };
}
