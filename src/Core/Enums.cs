/*
 * Declares the core's enumerations: choices for compression (codec, container, goal, quality,
 * resolution, frame rate, audio, HDR, metadata, tracks, hardware, speed, output and existing-file
 * handling) plus an item's state and its final verdict.
 */
namespace Squeeze.Core;

public enum AudioKind
{
    Keep,
    Reencode,
    Mono,
    Remove,
}

public enum Codec
{
    H264,
    Hevc,
    Av1,
    Vp9,
}

public enum ContainerKind
{
    Mp4,
    Mkv,
    Webm,
}

public enum ExistsKind
{
    Ask,
    AddNumber,
    Skip,
    Replace,
}

public enum FpsKind
{
    Keep,
    F60,
    F30,
    F24,
}

public enum GoalKind
{
    Size,
    Quality,
    Percent,
}

public enum HardwareKind
{
    Auto,
    Hardware,
    Software,
}

public enum HdrChoice
{
    KeepIfPossible,
    ToStandard,
}

public enum HdrKind
{
    None,
    Pq,
    Hlg,
}

public enum ItemState
{
    Waiting,
    Working,
    Done,
    Kept,
    Failed,
    Skipped,
}

public enum MetaKind
{
    Keep,
    StripLocation,
    StripAll,
}

public enum OutputKind
{
    Beside,
    Folder,
    Replace,
}

public enum QualityLevel
{
    Identical,
    High,
    Balanced,
    Small,
}

/// <summary>
/// Keep comes first and Custom last, with the fixed sizes between them in descending order.
/// </summary>
public enum ResKind
{
    Keep,
    P2160,
    P1440,
    P1080,
    P720,
    P480,
    Custom,
}

public enum SpeedKind
{
    Fast,
    Balanced,
    Best,
}

public enum TracksKind
{
    All,
    First,
}

public enum Verdict
{
    Done,
    Kept,
    Skipped,
    Failed,
    /// <summary>
    /// Cancelled is the one Verdict value that ItemState lacks.
    /// </summary>
    Cancelled,
}
