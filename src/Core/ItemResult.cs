namespace Squeeze.Core;

/// <summary>How one video's run ended, for the list, the summary and the history.</summary>
public sealed class ItemResult
{
    public Item Item = null!;
    public long Before, After;
    public Verdict Verdict;
    public string Reason = "";
    /// <summary>Where the result was saved; "" when nothing was written.</summary>
    public string Output = "";
    public string Encoder = "";
    public TimeSpan Took;
    public Plan? Plan;
    public List<string> Notes = [];
    public int Attempts;
    /// <summary>Seconds of video encoded per second of wall time.</summary>
    public double Speed;
    public double CpuPercent;
    public bool TargetMissed, ReplacedOriginal;

    /// <summary>What a Done result saved; never below 0, and nothing for any other verdict.</summary>
    public long Saved => Verdict == Verdict.Done ? Math.Max(0, Before - After) : 0;
}

/// <summary>How far the encode of one video has got.</summary>
public sealed class Progress
{
    public double Fraction, Speed, Fps;
    public int Attempt;
    /// <summary>What is happening beyond the first encode, such as a second attempt or the check; "" otherwise.</summary>
    public string Stage = "";
}
