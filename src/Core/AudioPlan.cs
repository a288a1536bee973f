/*
 * A plain holder of the fields that describe how one audio track goes into the output.
 */
namespace Squeeze.Core;

/// <summary>What the sound becomes.</summary>
public sealed class AudioPlan
{
    public int Track;
    public bool Copy;
    public string Codec = "";
    public int Kbps;
    public int Channels;
    public int SampleRate;
    public long Bitrate;
}
