// Stand-in for the Mint licence SDK and its server: the SDK cannot be had, so this gives only
// the members Squeeze calls. Its server always refuses: no key activates, no check confirms,
// no update is offered, and no network call is ever made. Only the trial runs for real.
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public required int TrialDays { get; init; }

    /// <summary>The folder licence files are kept in.</summary>
    public required string DataDirectory { get; init; }

    /// <summary>The key under the current user's registry where the trial's start is kept.</summary>
    public required string TrialRegistryKey { get; init; }

    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
}

public sealed class MintClient(MintOptions options)
{
    private const string TrialStartValue = "TrialStarted";

    // One trial per user, however many clients are made, so two first reads at once cannot
    // both record a start.
    private static readonly object TrialGate = new();

    public LicenceStatus GetStatus()
    {
        // A stand-in holds no key to verify a licence file with, so any file there is ignored
        // and the person is told, rather than it being taken on trust.
        var rejected = LicenceFilePresent();
        var now = options.Clock();
        var started = TrialStart(now);

        if (started is null)
        {
            // An unreadable start must not begin a fresh trial, or spoiling the value would be a
            // way to get one.
            return new LicenceStatus(LicenceState.TrialExpired,
                "The start of the trial on this PC could not be read, so the trial counts as ended.")
            { LicenceFileRejected = rejected };
        }

        // Whole days still to run, rounded up, so a trial begun just now has all of them.
        var remaining = started.Value.AddDays(options.TrialDays) - now;
        var daysLeft = Math.Clamp((int)Math.Ceiling(remaining.TotalDays), 0, options.TrialDays);
        if (daysLeft == 0)
        {
            return new LicenceStatus(LicenceState.TrialExpired,
                $"Your {options.TrialDays}-day trial has ended. Enter a licence key to carry on.")
            { LicenceFileRejected = rejected };
        }
        return new LicenceStatus(LicenceState.Trial,
            daysLeft == 1 ? "Your trial has 1 day left." : $"Your trial has {daysLeft} days left.")
        { TrialDaysLeft = daysLeft, LicenceFileRejected = rejected };
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult
    {
        Success = false,
        Error = "refused",
        Message = "The licence server refused this key, so nothing was activated.",
        Status = GetStatus(),
    });

    // Reported as unreachable rather than refused, since there is no server behind the stand-in;
    // the screens then say that nothing changed.
    public Task<RefreshResult> RefreshAsync(bool force = false) => Task.FromResult(new RefreshResult
    {
        Outcome = CheckOutcome.ServerUnavailable,
        Status = GetStatus(),
    });

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    public void LaunchInstaller(string file, UpdateInfo update, string arguments) =>
        throw new UpdateVerificationException("The update could not be verified, so it was not installed.");

    /// <summary>
    /// When the trial began, recording now as its start on the first call; null when the
    /// recorded start cannot be read.
    /// </summary>
    private DateTimeOffset? TrialStart(DateTimeOffset now)
    {
        // Kept in the registry, not the data folder, so a fresh data folder starts no new trial.
        lock (TrialGate)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(options.TrialRegistryKey))
            {
                if (key?.GetValue(TrialStartValue) is { } value)
                {
                    return value is string text && DateTimeOffset.TryParseExact(text, "o",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var started) ? started : null;
                }
            }
            using (var key = Registry.CurrentUser.CreateSubKey(options.TrialRegistryKey))
            {
                // The round-trip form in the invariant culture reads back the same on any PC.
                key.SetValue(TrialStartValue, now.ToString("o", CultureInfo.InvariantCulture));
            }
            return now;
        }
    }

    private bool LicenceFilePresent()
    {
        try { return Directory.Exists(options.DataDirectory) && Directory.EnumerateFiles(options.DataDirectory).Any(); }
        // A folder that cannot be read has given up no file to reject.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

public sealed class ActivationResult
{
    public bool Success { get; init; }

    /// <summary>A short code word for the log; null when activation succeeded.</summary>
    public string? Error { get; init; }
    public string Message { get; init; } = "";
    public required LicenceStatus Status { get; init; }
}

public enum CheckOutcome
{
    Confirmed,
    ServerUnavailable,
    Refused,
}

public sealed class RefreshResult
{
    public CheckOutcome Outcome { get; init; }
    public required LicenceStatus Status { get; init; }
}

public sealed class UpdateCheck
{
    /// <summary>The update this licence may install, or null when there is none.</summary>
    public UpdateInfo? Update { get; init; }

    /// <summary>False when a newer version is out but the licence's update period has ended.</summary>
    public bool Entitled { get; init; }
    public string LatestVersion { get; init; } = "";
    public string RenewUrl { get; init; } = "";
}

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";

    /// <summary>In bytes.</summary>
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

/// <summary>The licence or update server could not be reached.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>A downloaded update could not be shown to be genuine, so it must not be run.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
