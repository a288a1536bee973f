namespace Squeeze.Core;

using System.Collections.Generic;

/// <summary>
/// The shared data model. No WPF types leak out of here.
/// </summary>
public sealed class Item(string path, MediaInfo info)
{
    public string Path { get; } = path;

    public string Name => System.IO.Path.GetFileName(Path);

    public MediaInfo Info { get; set; } = info;

    /// <summary>Frame grab for the preview, 320 px wide.</summary>
    public byte[]? Thumb;

    /// <summary>True when the file could not be read. It is in the list with the reason, and the queue runs around it.</summary>
    public bool HasProblem => Info.Problem != null;

    // ---------- Per item settings ----------

    public Recipe? Own;   // null means use the shared recipe
    public Edits Edits = new();

    // ---------- Queue state ----------

    public ItemState State = ItemState.Waiting;

    /// <summary>What the list says about the item, and its tone: good, watch, bad or empty.</summary>
    public string Status = "";
    public string Tone = "";

    public Plan? Plan;
    public Progress? Progress;
    public ItemResult? Result;

    // ---------- An estimate for what the queue has measured ----------

    /// <summary>
    /// The bitrate this video was measured at, in bits a second. It only counts while
    /// the settings it was measured under still hold.
    /// </summary>
    private long _measured;

    // The settings the measurement was made under.
    private string _measuredKey = "";

    /// <summary>
    /// Every setting that changes the measured bitrate goes into the key, crop and rotation
    /// included. A setting left out here would let a stale measurement survive a change to it.
    /// </summary>
    private static string Key(Recipe r, Edits e) =>
        $"{r.Goal}|{r.Quality}|{r.Codec}|{r.Resolution}|{r.CustomWidth}|{r.CustomHeight}|{r.Fps}|{r.Speed}|{r.Hardware}|{r.Hdr}|{e.CropX},{e.CropY},{e.CropW},{e.CropH},{e.Rotate}";

    /// <summary>
    /// 0 means "not measured": it is given for any goal but quality, and whenever the recipe or
    /// edits differ from the ones measured under.
    /// </summary>
    public long MeasuredFor(Recipe r) =>
        r.Goal != GoalKind.Quality || _measuredKey != Key(r, Edits) ? 0 : _measured;

    public void SetMeasured(Recipe r, long bitrate)
    {
        // The key is taken from the item's edits as they are now, so later edits make the
        // measurement stale.
        _measuredKey = Key(r, Edits);
        _measured = bitrate;
    }
}
