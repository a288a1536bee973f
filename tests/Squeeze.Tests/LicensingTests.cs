/*
 * Tests the licensing rules through the static Licensing class, with the trial's registry key
 * under the current user as state shared by every test. The constructor and Dispose both delete
 * that key and reload, so each test starts with a fresh trial. A test that edits the key or the
 * licence folder must call Licensing.Reload before reading Status again.
 */
using System.Globalization;
using Microsoft.Win32;
using Mint.Client;
using Squeeze.Core;
using Xunit;

namespace Squeeze.Tests;

/// <summary>The licence jobs, through Licensing as Program.Main and the pages call it.</summary>
[Collection("Squeeze")]
public sealed class LicensingTests : IDisposable
{
    private const string TrialKey = @"Software\Mint\squeeze";

    public LicensingTests() => NewInstallation();

    // Each test starts, and leaves the next one, with a trial begun just now.
    public void Dispose() => NewInstallation();

    private static void NewInstallation()
    {
        // Deleting the whole subtree removes TrialStarted, so the reload below starts the trial
        // over from now, giving the 14 days checked next.
        Registry.CurrentUser.DeleteSubKeyTree(TrialKey);
        Licensing.Reload();
    }

    [Fact]
    public async Task NewInstallationRunsTheTrialAndTheServerRefusesEverything()
    {
        var status = Licensing.Status;
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(status));
        Assert.True(status.CanRun);

        var activation = await Licensing.Client.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.False(activation.Success);
        Assert.Equal(LicenceState.Trial, activation.Status.State);
        Assert.Equal(14, activation.Status.TrialDaysLeft);

        Assert.False(await Licensing.Client.DeactivateAsync());
    }

    [Fact]
    public async Task TrialBegunFifteenDaysAgoHasEndedAndNothingIsAddedOrRun()
    {
        var allowed = Session.Allowed;
        // Session checks this callback before adding or running, so the expired trial below blocks
        // both.
        Session.Allowed = () => Licensing.Full;   // as App sets it
        try
        {
            Session.Clear();
            var waiting = Assert.Single(await Session.Add([World.Video("before-the-end.webm", 1)]));

            using (var key = Registry.CurrentUser.CreateSubKey(TrialKey))
                key.SetValue("TrialStarted", DateTimeOffset.UtcNow.AddDays(-15).ToString("o", CultureInfo.InvariantCulture));
            Licensing.Reload();

            Assert.Equal(LicenceState.TrialExpired, Licensing.Status.State);
            Assert.False(Licensing.Full);
            Assert.Empty(await Session.Add([World.Video("after-the-end.webm", 1)]));
            Assert.Null(await Session.Run(null));
            // The item added while the trial was running is neither dropped nor failed; it stays
            // Waiting.
            Assert.Equal(ItemState.Waiting, waiting.State);
        }
        finally
        {
            Session.Allowed = allowed;
            Session.Clear();
        }
    }

    [Fact]
    public void PlantedLicenceFileIsRejected()
    {
        Directory.CreateDirectory(Paths.LicenceDir);
        var planted = Path.Combine(Paths.LicenceDir, "licence.json");
        File.WriteAllText(planted, """{ "state": "Licensed", "updatesUntil": "2099-12-31" }""");
        try
        {
            Licensing.Reload();
            Assert.True(Licensing.Status.LicenceFileRejected);
            Assert.NotEqual(LicenceState.Licensed, Licensing.Status.State);
        }
        finally { File.Delete(planted); }
    }
}
