// Stand-in for the Mint licence SDK and its server: the SDK cannot be had, so this gives only
// the members Squeeze calls. Its server always refuses, so nothing here ever reads as licensed.
namespace Mint.Client;

public enum LicenceState
{
    Licensed,
    Trial,
    TrialExpired,
    Revoked,
    NeedsRefresh,
    VersionNotCovered,
    Invalid,
}

/// <summary>What this PC may do, and why, in words for the person using the program.</summary>
public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; init; }

    /// <summary>The verified licence, if there is one; the stand-in never has one.</summary>
    public LicenceInfo? Licence { get; init; }

    /// <summary>A licence file was found but could not be verified, so it was ignored.</summary>
    public bool LicenceFileRejected { get; init; }

    // Worked out from the state rather than stored, so a status made without days left (as
    // Licensing's starting one is) lets nothing run.
    public bool CanRun => State == LicenceState.Licensed || (State == LicenceState.Trial && TrialDaysLeft > 0);
}

/// <summary>The terms of a verified licence.</summary>
public sealed class LicenceInfo
{
    /// <summary>Versions released up to this day are covered.</summary>
    public DateOnly UpdatesUntil { get; init; }

    /// <summary>Until when the licence works without reaching the server; null for always.</summary>
    public DateTimeOffset? OfflineUntil { get; init; }
}
