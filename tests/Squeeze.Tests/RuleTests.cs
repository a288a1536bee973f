/*
 * Checks the rules underneath the jobs: loading and tidying recipes and edits, size plans,
 * resolution limits, probe errors, engine timeouts, refused runs, result checks, recovery and
 * result names. The tests share the static Session and World's sample files, and use the Vp9
 * recipe helper from JobTests. Some tests swap the engine folder variable or Runner.FreeSpaceOf to
 * force a failure path.
 */
using Squeeze.Core;
using Xunit;
using static Squeeze.Tests.JobTests;

namespace Squeeze.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
[Collection("Squeeze")]
public sealed class RuleTests : CleanSession
{
    /// <summary>
    /// Display and coded size match, and both bitrates are bytes*8/seconds, so 1,000,000 bytes over
    /// 10 s gives 800,000 bits per second; seconds is cast to long first, so a fractional duration
    /// is truncated and zero throws.
    /// </summary>
    static MediaInfo Info(int w, int h, double seconds, long bytes) => new()
    {
        Path = "clip.mp4", Width = w, Height = h, CodedWidth = w, CodedHeight = h, Fps = 30, Duration = seconds,
        Bytes = bytes, Bitrate = bytes * 8 / (long)seconds, VideoBitrate = bytes * 8 / (long)seconds,
    };

    [Fact]
    public void RecipesLoadSafelySaveTheSameWayAndAreTidied()
    {
        // An empty or malformed string loads as the default recipe instead of throwing, judged by
        // comparing the saved forms.
        Assert.Equal(new Recipe().Save(), Recipe.Load("").Save());
        Assert.Equal(new Recipe().Save(), Recipe.Load("{ not json").Save());
        var r = Vp9(GoalKind.Percent);
        Assert.Equal(r.Save(), Recipe.Load(r.Save()).Save());
        Assert.Equal("About 50% of the size", r.GoalLabel);

        // H264 in WebM and a 99 percent goal are both out of range; Tidy switches to MP4 and caps
        // the percent at 90.
        var odd = new Recipe { Codec = Codec.H264, Container = ContainerKind.Webm, Percent = 99 };
        odd.Tidy();
        Assert.Equal((ContainerKind.Mp4, 90), (odd.Container, odd.Percent));

        Assert.Empty(new Recipe().Problems());
        Assert.Equal(["Choose the folder the results go in, or put them beside the originals."], new Recipe { Output = OutputKind.Folder }.Problems());
        Assert.Single(new Recipe { Suffix = " " }.Problems());

        var e = new Edits { TrimStart = 5, CropW = 100, CropH = 80 };
        // Trim and crop survive the save and load round trip and set Trimmed, Cropped and Any,
        // while Mute stays off.
        Assert.True(Edits.Load(e.Save()) is { Trimmed: true, Cropped: true, Any: true, Mute: false });
        Assert.False(Edits.Load("").Any);
    }

    [Fact]
    public void PlansLeaveSmallFilesAloneAndSayWhenATargetCannotBeMet()
    {
        // A 1 MB clip against a 25 MB goal already fits, so the plan marks it to be left alone.
        var small = Plan.Make(Info(640, 360, 10, 1_000_000), Vp9(GoalKind.Size, 25), new Edits());
        Assert.True(small.AlreadySmall);
        // Muting is an edit that still has to be applied, so the same file is no longer left
        // alone.
        Assert.False(Plan.Make(small.Info, Vp9(GoalKind.Size, 25), new Edits { Mute = true }).AlreadySmall);

        var huge = Plan.Make(Info(1920, 1080, 3600, 500_000_000), Vp9(GoalKind.Size, 1), new Edits());
        Assert.True(huge.Impossible);
        Assert.StartsWith("Under 1 MB is not possible for a video 1 h 0 min long", huge.Notes[0]);

        // A share of the original is a share of what is kept after the trim.
        var half = Plan.Make(Info(1280, 720, 100, 100_000_000), Vp9(GoalKind.Percent), new Edits { TrimEnd = 50 });
        // Keeping 50 of 100 seconds leaves a share of 50,000,000 bytes, and the default 50 percent
        // goal halves that again.
        Assert.Equal(25_000_000, half.LimitBytes);
    }

    [Fact]
    public void AResolutionLimitShrinksButNeverEnlarges()
    {
        var r = Vp9(GoalKind.Quality);
        r.Resolution = ResKind.P480;
        var big = Plan.Make(Info(1280, 720, 10, 5_000_000), r, new Edits());
        // Limiting 1280x720 to 480 lines keeps the 16:9 shape, so the width becomes 854.
        Assert.Equal((854, 480, true), (big.Width, big.Height, big.Resized));
        var small = Plan.Make(Info(640, 360, 10, 5_000_000), r, new Edits());
        Assert.Equal((640, 360, false), (small.Width, small.Height, small.Resized));
    }

    [Fact]
    public void FilesThatCannotBeReadSayWhy()
    {
        var empty = Path.Combine(World.Root, "empty.mp4");
        File.WriteAllText(empty, "");
        Assert.Equal("The file is empty.", Probe.Read(empty).Problem);
        Assert.Equal("The file is no longer there.", Probe.Read(Path.Combine(World.Root, "gone.mp4")).Problem);

        // Without the engine the fault is Squeeze's, and the reason says what to do.
        var fine = World.Video("fine.webm", 1);
        var engine = Environment.GetEnvironmentVariable("SQUEEZE_ENGINE_DIR");
        // Pointing the engine variable at a folder that does not exist leaves ffprobe.exe unfound;
        // the finally restores the old value, even if it was unset.
        Environment.SetEnvironmentVariable("SQUEEZE_ENGINE_DIR", Path.Combine(World.Root, "no-engine"));
        try { Assert.StartsWith("Squeeze's video engine is missing: ffprobe.exe", Probe.Read(fine).Problem); }
        finally { Environment.SetEnvironmentVariable("SQUEEZE_ENGINE_DIR", engine); }
    }

    [Fact]
    public async Task TheEngineIsStoppedOnATimeoutOrACancel()
    {
        // The lavfi testsrc2 source written to a null output never ends, so only the timeout or
        // the cancel stops it.
        string[] endless = ["-v", "error", "-f", "lavfi", "-i", "testsrc2", "-f", "null", "-"];
        var r = await Proc.Run(Paths.Ffmpeg, endless, timeoutMs: 500);
        // A timeout returns code -1 with a message, while a cancel throws instead.
        Assert.Equal(-1, r.Code);
        Assert.StartsWith("It took longer than", r.LastError);
        using var cancel = new CancellationTokenSource(500);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Proc.Run(Paths.Ffmpeg, endless, cancel.Token));
    }

    [Fact]
    public async Task ARunIsRefusedOrFailsPlainlyWhenItCannotGoAhead()
    {
        var item = (await Session.Add([World.Video("refused.webm", 1)]))[0];
        var blank = Vp9();
        blank.Output = OutputKind.Folder;
        // A Folder output with no folder set is invalid, so Run returns null and shows the
        // recipe's problem as the session message.
        Session.SetRecipe(blank, "");
        Assert.Null(await Session.Run(null));
        Assert.Equal("Choose the folder the results go in, or put them beside the originals.", Session.Message);

        Session.SetRecipe(Vp9(GoalKind.Quality), "");
        // Reporting only 1,000 bytes free makes the space check fail, which fails the single
        // result and marks the item Failed.
        Runner.FreeSpaceOf = _ => 1_000;
        var r = (await Session.Run(null))!.Single();
        Assert.Equal(Verdict.Failed, r.Verdict);
        Assert.StartsWith("There is not enough free space", r.Reason);
        Assert.Equal(ItemState.Failed, item.State);
    }

    [Fact]
    public async Task AResultThatIsCutShortFailsItsCheck()
    {
        var item = (await Session.Add([World.Video("whole.webm", 4)]))[0];
        var shorter = World.Video("cut.webm", 2);
        // Checking a 2 s file against the plan for the 4 s original gives a reason; checking the
        // original itself returns null, meaning it passed.
        var why = await Runner.Verify(shorter, item.Plan!, false, CancellationToken.None);
        Assert.StartsWith("the result is 0:02.0 long instead of 0:04.0, which means the original could not be read to its end", why);
        Assert.Null(await Runner.Verify(item.Info.Path, item.Plan!, false, CancellationToken.None));
    }

    [Fact]
    public async Task RecoveryRemovesOnlyUnfinishedFiles()
    {
        var source = World.Video("kept-safe.webm", 1, folder: Path.Combine(World.Root, "safe"));
        Session.Data.JournalBegin([(source, "", "", false)]);
        Session.Data.JournalStart(source, source);   // a bad row naming the original itself
        // Recover counts the journalled entry, but the original stays on disk and the item's Own
        // stays null.
        Assert.Equal(1, await Session.Recover());
        Assert.True(File.Exists(source));
        Assert.Null(Session.Items.Single().Own);
    }

    [Fact]
    public void NamesForResultsNeverTakeTheOriginalsOrAnUnfinishedNeighbours()
    {
        var folder = Directory.CreateDirectory(Path.Combine(World.Root, "names")).FullName;
        var source = Path.Combine(folder, "clip.webm");
        var intoSame = new Recipe { Output = OutputKind.Folder, Folder = folder, Codec = Codec.Vp9, Container = ContainerKind.Webm };
        // The output folder is the original's own folder, so the result gets the -squeezed suffix
        // and does not take clip.webm.
        Assert.Equal(Path.Combine(folder, "clip-squeezed.webm"), Runner.Destination(source, intoSame));

        File.WriteAllText(Path.Combine(folder, "clip (2).webm"), "");
        File.WriteAllText(Path.Combine(folder, "clip (3).webm.squeeze-part"), "");
        // Numbered skips both the finished clip (2) and the half-written clip (3) that carries the
        // .squeeze-part ending, and lands on (4).
        Assert.Equal(Path.Combine(folder, "clip (4).webm"), Runner.Numbered(source));
    }
}
