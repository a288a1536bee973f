using System;
using Mint.Client;
using Microsoft.Win32;
using Squeeze.Core;

namespace Squeeze;

public static class Licensing
{
    private const string LiveServer = "https://ralsatia.example";

    // Mint's clock, which never goes backwards on this machine.
    //
    // A high-water mark, saved to the registry as the clock is read, keeps a
    // clock set back from making a paid licence read as a trial that had not
    // begun. Fast-forwarding remains possible: this is a guard against the
    // common case, not a substitute for a licence server.
    private static readonly object ClockGate = new();
    private static DateTimeOffset _highWater;
    private static DateTimeOffset _highWaterSaved;

    private static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    /// <summary>
    /// Returns the later of the real clock and the highest time ever seen, so readings never go
    /// backwards within this profile.
    /// </summary>
    private static DateTimeOffset Now()
    {
        var now = Clock();
        lock (ClockGate)
        {
            try
            {
                // The registry is read once; after that the value in memory leads.
                if (_highWater == default)
                {
                    using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
                    if (key?.GetValue("LastSeen") is string s &&
                        DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeUniversal, out var last))
                    {
                        // Both set from the registry value so the write-back below waits for the
                        // clock to move ten minutes past it.
                        _highWater = _highWaterSaved = last;
                    }
                }
                // Only moves forward; a clock set back leaves the mark where it was.
                if (now > _highWater) _highWater = now;
                // Written back at most every ten minutes, so the registry is not
                // touched on every licence read.
                if (_highWater - _highWaterSaved > TimeSpan.FromMinutes(10))
                {
                    using var key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
                    // Written in a fixed invariant UTC form so the parse above reads it back on
                    // any culture.
                    key.SetValue("LastSeen", _highWater.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                    _highWaterSaved = _highWater;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
            {
                // A read-only profile just does not hold the clock back.
            }
            // If the registry failed, the in-memory mark still holds the clock back for this run.
            return now > _highWater ? now : _highWater;
        }
    }

    public const string Product = "squeeze";
    /// <summary>
    /// Where the client asks Mint.
    /// </summary>
    public const string ServerUrl = LiveServer;
    public const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    public const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;
    public static readonly DateOnly ReleasedOn = new(2026, 10, 12);

    private static MintClient? _client;
    private static LicenceStatus _status = new(LicenceState.Trial, "");
    private static long _statusAt;
    private const long StatusLife = 60_000;
    public static event Action? Changed;

    public static string StoreUrl => $"{ServerUrl}/p/{Product}";
    public static string ManageUrl => $"{ServerUrl}/licence";

    private const String RegistryKey = @"Software\Mint\squeeze";

    public static String Version
    {
        // Three parts only; the revision number is left out of the version Mint is told.
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// Built on first use, so Paths.LicenceDir is read then rather than when the class loads.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        // Mint is told where Squeeze keeps its licence files.
        DataDirectory = Paths.LicenceDir,
        TrialRegistryKey = RegistryKey,
        Clock = Now,
    });

    // The status is read often, and the SDK's GetStatus re-reads and
    // re-verifies the cached licence file each time, so the answer is kept
    // for a minute. A later paste of the licence is picked up by Reload.
    public static LicenceStatus Status
    {
        get
        {
            // 60 000 ms of TickCount64; a zero _statusAt at start makes the first read reload.
            if (Environment.TickCount64 - _statusAt >= StatusLife) Reload();
            return _status;
        }
    }
    public static bool Full => Status.CanRun;

    // `Environment.TickCount64` is monotonic, so a clock set back does not
    // leave the cached status stuck.
    public static void Reload()
    {
        _statusAt = Environment.TickCount64;
        // On failure the previous status stays, first a trial with no detail, and the timestamp is
        // already moved, so the next retry is a minute away.
        try { _status = Client.GetStatus(); }
        catch (Exception ex) { Log.Write("Licence: " + ex.Message); }
    }

    public static void Set(LicenceStatus status)
    {
        // Set with a status from the server; listeners are told at once instead of on the next
        // minute's reload.
        _status = status;
        // Restarts the cache lifetime.
        _statusAt = Environment.TickCount64;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.NeedsRefresh => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };
}
