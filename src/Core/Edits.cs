using System.Text.Json;

namespace Squeeze.Core;

/// <summary>What the Edit window did to one video: a trim, a crop, a turn, a flip, the sound off.</summary>
public sealed class Edits
{
    public double TrimStart { get; set; }
    /// <summary>0 means to the end.</summary>
    public double TrimEnd { get; set; }
    /// <summary>In the picture as it is shown; a width or height of 0 means no crop.</summary>
    public int CropX { get; set; }
    public int CropY { get; set; }
    public int CropW { get; set; }
    public int CropH { get; set; }
    /// <summary>0, 90, 180 or 270 degrees clockwise.</summary>
    public int Rotate { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public bool Mute { get; set; }

    public bool Cropped => CropW > 0 && CropH > 0;
    public bool Trimmed => TrimStart > .0005 || TrimEnd > .0005;
    public bool Any => Trimmed || Cropped || Rotate != 0 || FlipH || FlipV || Mute;

    /// <summary>Empty or unreadable text gives no edits.</summary>
    public static Edits Load(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Edits();
        try { return JsonSerializer.Deserialize<Edits>(json) ?? new Edits(); }
        catch (JsonException) { return new Edits(); }
    }

    public string Save() => JsonSerializer.Serialize(this);

    public Edits Clone() => Load(Save());

    /// <summary>The tag on a row and a history card, such as "Trimmed 0:05–1:20 · Cropped · Muted".</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Trimmed) parts.Add($"Trimmed {Fmt.Clock(TrimStart)}–{(TrimEnd > .0005 ? Fmt.Clock(TrimEnd) : "end")}");
        if (Cropped) parts.Add($"Cropped to {CropW} × {CropH}");
        if (Rotate != 0) parts.Add($"Turned {Rotate}°");
        if (FlipH) parts.Add("Flipped left to right");
        if (FlipV) parts.Add("Flipped upside down");
        if (Mute) parts.Add("No sound");
        return string.Join(" · ", parts);
    }
}
