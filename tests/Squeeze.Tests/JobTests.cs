/*
 * Runs the Core jobs against the real Squeeze.Core statics, with test videos that ffmpeg makes in
 * the shared World folder. Each test adds files through Session, sets a recipe and then checks
 * items, results, files on disk and what Session.Data has recorded. Work that runs in the
 * background, such as measuring, thumbnails and the queue, is awaited by polling with Until.
 * Because Session and Encoders are shared, the tests run one at a time in the Squeeze collection,
 * and CleanSession empties the list around each one.
 */
using Squeeze.Core;
using Xunit;

namespace Squeeze.Tests;

/// <summary>One short test a Core job (shared/JOBS.md), through the program's own code as the window drives it.</summary>
[Collection("Squeeze")]
public sealed class JobTests : CleanSession
{
    /// <summary>
    /// A fast VP9 WebM recipe that the tests change per case; by default it aims at a size of 0.4
    /// MB.
    /// </summary>
    internal static Recipe Vp9(GoalKind goal = GoalKind.Size, double mb = 0.4) =>
        new() { Goal = goal, TargetMb = mb, Codec = Codec.Vp9, Container = ContainerKind.Webm, Speed = SpeedKind.Fast };

    /// <summary>
    /// Checks done every 50 ms and counts only the time spent in delays, so with the default of 60
    /// it gives up once more than 60,000 ms of waiting have passed without done coming true.
    /// </summary>
    internal static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > seconds * 1000) throw new TimeoutException("Waited too long.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// CreateDirectory also accepts a folder that already exists, so calling this twice with the
    /// same name gives the same path.
    /// </summary>
    static string Folder(string name) => Directory.CreateDirectory(Path.Combine(World.Root, name)).FullName;

    static string Trashed(string name) => Path.Combine(World.Root, "xdg", "Trash", "files", name);

    [Fact]
    public async Task J6_AddingFilesAndFoldersListsEachVideoOnceWithReasonsAndThumbnails()
    {
        var folder = Folder("add");
        var a = World.Video("a.webm", folder: folder);
        World.Video("b.webm", folder: Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a video");
        File.WriteAllText(Path.Combine(folder, "broken.mp4"), "this was never a video");

        // Without subfolders, only files directly in the folder are looked at; notes.txt does not
        // show up at all, while broken.mp4 is listed but marked as skipped.
        var first = await Session.Add([folder], subfolders: false);
        Assert.Equal(["a.webm", "broken.mp4"], first.Select(i => i.Name));
        var broken = first[1];
        Assert.Equal(ItemState.Skipped, broken.State);
        Assert.StartsWith("This is not a video Squeeze can read", broken.Status);

        // With subfolders, only the new one comes in: a.webm is already waiting.
        var second = await Session.Add([folder, a], subfolders: true);
        // The folder and a.webm are given again, yet a.webm, which is already waiting, is not
        // returned a second time.
        Assert.Contains(second, i => i.Name == "b.webm");
        Assert.DoesNotContain(second, i => i.Name == "a.webm");

        var item = first[0];
        // The test video is made 2 seconds long, and precision 1 compares the durations rounded to
        // one decimal.
        Assert.Equal(2, item.Info.Duration, 1);
        // The thumbnail arrives after Add has returned, so the test polls until it is set.
        await Until(() => item.Thumb != null);
        Assert.Equal([0xFF, 0xD8], item.Thumb![..2]);   // a JPEG

        // A Matroska file whose only length is the streams' DURATION tags, with nine decimals:
        // the segment's Duration is made a Void of the same size, and each tag half a second more.
        var mkv = World.Video("tagged.mkv", folder: Folder("tagged"));
        var bytes = File.ReadAllBytes(mkv);
        // Finds the bytes that the comment above describes as the segment's Duration; the next
        // line rewrites them and zeroes the nine bytes that follow.
        int at = bytes.AsSpan().IndexOf([(byte)0x44, (byte)0x89, (byte)0x88]);
        bytes[at] = 0xEC; bytes[at + 1] = 0x89; Array.Clear(bytes, at + 2, 9);
        // Latin1 maps each byte to one character, so a position in the text is the same position
        // in the bytes.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        // Position 9 of "00:00:02.0" is the digit after the point, so every tag that read 2.0
        // seconds now reads 2.5.
        for (int i = text.IndexOf("00:00:02.0"); i >= 0; i = text.IndexOf("00:00:02.0", i + 1)) bytes[i + 9] = (byte)'5';
        File.WriteAllBytes(mkv, bytes);
        // With no segment Duration left, the only length Probe can find is the tags, which is why
        // 2.5 is expected.
        Assert.Equal(2.5, Probe.Read(mkv).Duration, 1);
    }

    [Fact]
    public async Task J7_DetectionFindsTheEncodersThatWorkAndKeepsTheResult()
    {
        // Detection has already run once in the World constructor. These checks expect an encoder
        // set where AV1 and VP9 work and H264 does not, and where the first encoder listed reports
        // an error.
        Assert.True(Encoders.Ready);
        Assert.True(Encoders.Has(Codec.Av1));
        Assert.True(Encoders.Has(Codec.Vp9));
        Assert.False(Encoders.Has(Codec.H264));
        Assert.NotEqual("", Encoders.State(Encoders.All[0]).Error);
        Assert.Contains(Encoders.Summary(), r => r.Label == "VP9" && r.Ok);

        // The saved result is used again while nothing about the PC has changed.
        var tested = false;
        // Records whether Testing was ever true while Changed fired; a second Detect that reuses
        // the saved result must never start a test.
        Action seen = () => tested |= Encoders.Testing;
        Encoders.Changed += seen;
        try { await Encoders.Detect(Session.Data); }
        finally { Encoders.Changed -= seen; }
        Assert.False(tested);
        Assert.True(Encoders.Has(Codec.Vp9));
    }

    [Fact]
    public async Task J8_PlansAreGuessedThenMeasured()
    {
        Session.SetRecipe(Vp9(GoalKind.Quality), "");
        var item = (await Session.Add([World.Video("measure.webm", seconds: 3)]))[0];
        var recipe = Session.Recipe;
        // Measuring begins in the background, so by this point the plan may still be a guess or
        // may already be measured.
        Assert.True(item.Plan!.Guess || item.MeasuredFor(recipe) > 0);
        await Until(() => item.MeasuredFor(recipe) > 0);
        await Until(() => item.Plan is { Guess: false });
        Assert.Contains("about", item.Plan!.Summary());

        // Changing the recipe plans the existing item again straight away. A size goal of 0.2 MB
        // gives a limit of 200,000 bytes, so a megabyte here counts as 1,000,000 bytes.
        Session.SetRecipe(Vp9(GoalKind.Size, 0.2), "");
        var plan = Session.Items[0].Plan!;
        Assert.True(plan.FixedSize);
        Assert.Equal(200_000, plan.LimitBytes);
        Assert.StartsWith("just under 0.20 MB", plan.Summary());
    }

    [Fact]
    public async Task J10_TheQueueSavesAVerifiedResultUnderTheTargetAndRecordsIt()
    {
        var source = World.Video("run.webm", seconds: 3, size: "640x360", extra: "-b:v 2M");
        Session.SetRecipe(Vp9(GoalKind.Size, 0.3), "Small");
        await Session.Add([source]);
        bool heldDuring = false;
        // Notes whether the keep-awake hold was taken at any progress report during the run.
        Action progress = () => heldDuring |= KeepAwake.Held;
        Session.ProgressChanged += progress;
        List<ItemResult>? results;
        try { results = await Session.Run(null); }
        finally { Session.ProgressChanged -= progress; }

        var r = Assert.Single(results!);
        Assert.Equal(Verdict.Done, r.Verdict);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(source)!, "run-squeezed.webm"), r.Output);
        // The 0.3 MB target works out to 300,000 bytes, and the result must come in at or under
        // that.
        Assert.True(new FileInfo(r.Output).Length <= 300_000);
        Assert.True(File.Exists(source));
        Assert.Equal(ItemState.Done, r.Item.State);
        Assert.True(heldDuring);
        Assert.False(KeepAwake.Held);
        Assert.StartsWith("Finished.", Session.Message);

        var h = Session.Data.History(1)[0];
        Assert.Equal(("run.webm", r.Output, "Small"), (h.Name, h.Output, h.Label));
        // A finished run stores its output folder as the last one used, in the saved settings.
        Assert.Equal(Path.GetDirectoryName(r.Output), Session.Data.LoadSettings().LastOutputFolder);
    }

    [Fact]
    public async Task J10_ANameThatIsTakenIsSkippedNumberedOrReplacedAsAnswered()
    {
        var folder = Folder("taken");
        var source = World.Video("taken.webm", folder: folder);
        var taken = Path.Combine(folder, "taken-squeezed.webm");
        File.WriteAllText(taken, "already here");
        Session.SetRecipe(Vp9(GoalKind.Size, 0.1), "");
        var item = (await Session.Add([source]))[0];

        var asked = new List<string>();
        async Task<ItemResult> RunAnswering(ExistsKind answer)
        {
            // Puts the same item back to waiting, so that each call runs it again against the name
            // that is already taken.
            Session.Requeue(item);
            return (await Session.Run(path => { asked.Add(path); return (answer, false); }))!.Single();
        }

        var skipped = await RunAnswering(ExistsKind.Skip);
        Assert.Equal((Verdict.Skipped, "taken-squeezed.webm is already there, and it was left alone."), (skipped.Verdict, skipped.Reason));
        Assert.Equal(Path.Combine(folder, "taken-squeezed (2).webm"), (await RunAnswering(ExistsKind.AddNumber)).Output);
        Assert.Equal(taken, (await RunAnswering(ExistsKind.Replace)).Output);
        Assert.Equal("already here", File.ReadAllText(Trashed("taken-squeezed.webm")));
        // Even after the number answer has saved taken-squeezed (2).webm, the third run is asked
        // about the plain name again.
        Assert.Equal([taken, taken, taken], asked);
    }

    [Fact]
    public async Task J10_ReplacingSendsTheOriginalToTheRecycleBin()
    {
        var source = World.Video("replace.webm", folder: Folder("replace"), size: "640x360", extra: "-b:v 2M");
        var before = new FileInfo(source).Length;
        var recipe = Vp9(GoalKind.Size, 0.2);
        // With Replace, the result is written at the source's own path and the original goes to
        // the trash.
        recipe.Output = OutputKind.Replace;
        Session.SetRecipe(recipe, "");
        await Session.Add([source]);

        var r = (await Session.Run(null))!.Single();
        Assert.Equal((Verdict.Done, source, true), (r.Verdict, r.Output, r.ReplacedOriginal));
        Assert.True(new FileInfo(source).Length < before);
        Assert.Equal(before, new FileInfo(Trashed("replace.webm")).Length);

        // Run again, the video is the result now, and is planned from it.
        var item = Session.Items.Single();
        Session.Requeue(item);
        // Requeueing reads the video again, so its byte count is that of the new, smaller file.
        Assert.Equal(new FileInfo(source).Length, item.Info.Bytes);
    }

    [Fact]
    public async Task J10_AResultNoSmallerLeavesTheOriginalAlone()
    {
        var source = World.Video("tiny.webm", size: "160x120", sound: false, extra: "-b:v 20k");
        // A low-bitrate clip encoded at Identical quality does not get smaller, so the result is
        // dropped.
        Session.SetRecipe(new Recipe { Goal = GoalKind.Quality, Quality = QualityLevel.Identical, Codec = Codec.Av1, Container = ContainerKind.Mkv }, "");
        await Session.Add([source]);

        var r = (await Session.Run(null))!.Single();
        Assert.Equal((Verdict.Kept, ""), (r.Verdict, r.Output));
        Assert.StartsWith("The result came out at", r.Reason);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(source)!, "tiny-squeezed.mkv")));
        // Nothing is left behind from the encode, not even a part file.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(source)!, "*.squeeze-part"));
    }

    [Fact]
    public async Task J10_PauseResumeSkipAndStop()
    {
        var folder = Folder("control");
        var first = World.Video("first.webm", seconds: 12, size: "640x360", folder: folder);
        var second = World.Video("second.webm", seconds: 12, size: "640x360", folder: folder);
        var recipe = Vp9(GoalKind.Size, 1);
        // Best speed on two 12-second clips keeps the run going long enough to pause, resume and
        // skip it.
        recipe.Speed = SpeedKind.Best;
        Session.SetRecipe(recipe, "");
        var items = await Session.Add([first, second]);

        var run = Session.Run(null);
        await Until(() => Session.Current?.Progress?.Fraction > 0);
        var control = Session.Control!;
        Assert.True(KeepAwake.Held);

        control.Pause();
        Assert.False(KeepAwake.Held);
        // The first delay lets the pause settle; the fraction must then stay exactly the same for
        // the next 1.5 seconds.
        await Task.Delay(700);
        var at = items[0].Progress!.Fraction;
        await Task.Delay(1500);
        Assert.Equal(at, items[0].Progress!.Fraction);

        control.Resume();
        Assert.True(KeepAwake.Held);
        await Until(() => items[0].Progress?.Fraction > at);

        control.Skip();
        await Until(() => Session.Current == items[1] && items[1].Progress?.Fraction > 0);
        Assert.Equal((ItemState.Skipped, "Skipped by you."), (items[0].State, items[0].Status));

        control.Cancel();
        var results = await run;
        // Only the skipped first item has a result. The second, stopped part-way, goes back to
        // waiting, and its part file is removed.
        Assert.Equal([items[0]], results!.Select(r => r.Item));
        Assert.Equal(ItemState.Waiting, items[1].State);
        Assert.StartsWith("Stopped.", Session.Message);
        Assert.False(KeepAwake.Held);
        Assert.Empty(Directory.GetFiles(folder, "*.squeeze-part"));
    }

    [Fact]
    public async Task J11_TheQueueCanBeReordered()
    {
        var folder = Folder("order");
        var items = await Session.Add([World.Video("1.webm", 1, folder: folder), World.Video("2.webm", 1, folder: folder), World.Video("3.webm", 1, folder: folder)]);
        string Order() => string.Concat(Session.Items.Select(i => i.Name[0]));

        // Moving by -1 takes an item up one place, and an item already at the top stays where it
        // is.
        Session.Move(items[2], -1);
        Assert.Equal("132", Order());
        Session.Move(items[0], -1);   // already at the top
        Assert.Equal("132", Order());

        items[1].State = ItemState.Done;
        Session.Requeue(items[1]);
        Assert.Equal(ItemState.Waiting, items[1].State);

        items[0].State = ItemState.Working;
        // An item that is working is not removed along with the others, and it is set back to
        // waiting afterwards.
        Session.Remove(items);
        Assert.Equal([items[0]], Session.Items);
        items[0].State = ItemState.Waiting;
    }

    [Fact]
    public async Task J13_ASampleEncodesAFewSecondsAtTheChosenSpot()
    {
        var item = (await Session.Add([World.Video("sample.webm", seconds: 6)]))[0];
        // The sample must come back with no error, as a WebM file with a bitrate above zero and
        // about 2 seconds long; the test deletes the file afterwards.
        var (file, bitrate, error) = await Runner.Sample(item.Plan!, 2, 2, CancellationToken.None);
        Assert.Equal("", error);
        Assert.Equal(".webm", Path.GetExtension(file));
        Assert.True(bitrate > 0);
        Assert.Equal(2, Probe.Read(file).Duration, 0);
        File.Delete(file);
    }

    [Fact]
    public async Task J14_AnInterruptedRunComesBackWithItsSettings()
    {
        var source = World.Video("crashed.webm", folder: Folder("crash"));
        var part = Path.Combine(Path.GetDirectoryName(source)!, "crashed-squeezed.webm.squeeze-part");
        File.WriteAllText(part, "half an encode");
        var own = Vp9(GoalKind.Percent);
        var edits = new Edits { Mute = true };
        // Writes a journal as a run would before a crash: the source with its own recipe, its
        // edits and a part file already started.
        Session.Data.JournalBegin([(source, own.Save(), edits.Save(), true)]);
        Session.Data.JournalStart(source, part);

        // Recovery reports one item, deletes the leftover part file, keeps the source, empties the
        // journal and puts the item back with its settings, flagging the message as a problem.
        Assert.Equal(1, await Session.Recover());
        Assert.False(File.Exists(part));
        Assert.True(File.Exists(source));
        Assert.Empty(Session.Data.Journal());
        var item = Assert.Single(Session.Items);
        Assert.Equal(own.Save(), item.Own!.Save());
        Assert.True(item.Edits.Mute);
        Assert.True(Session.MessageIsProblem);
    }

    [Fact]
    public void J15_PresetsAreSeededKeptExportedAndImported()
    {
        var db = Session.Data;
        // The built-in presets are the starter presets, in the same order.
        Assert.Equal(StarterPresets.All().Select(p => p.Name), db.Presets().Where(p => p.BuiltIn).Select(p => p.Name));

        db.SavePreset("Mine", Vp9().Save(), "For the team");
        // Looking up " mine " finds "Mine", so the lookup ignores spaces around the name and
        // differences of case.
        var mine = db.Preset(" mine ")!;
        db.PinPreset(mine.Id, true);
        db.RenamePreset(mine.Id, "Ours");
        Assert.True(db.Preset("Ours")!.Pinned);
        Assert.Null(db.Preset("Mine"));

        var file = Path.Combine(World.Root, "ours.squeezepreset");
        Assert.Equal(1, PresetFiles.Export([db.Preset("Ours")!], file));
        // Importing a preset whose name is already taken adds it under the next numbered name.
        Assert.Equal(["Ours (2)"], PresetFiles.Import(db, file));
        var copy = db.Preset("Ours (2)")!;
        Assert.Equal(("For the team", Vp9().Save()), (copy.About, copy.Recipe));

        db.DeletePreset(copy.Id);
        db.DeletePreset(db.Preset("Ours")!.Id);
        Assert.Null(db.Preset("Ours (2)"));
    }

    [Fact]
    public void J16_HistoryCountsWhatWasSavedAndCanBeRemoved()
    {
        var db = Session.Data;
        var saved = db.LifetimeSaved;
        var output = Path.Combine(Folder("history"), "out.webm");
        var item = new Item(Path.Combine(World.Root, "in.webm"), new MediaInfo());
        var done = new ItemResult { Item = item, Before = 5000, After = 2000, Verdict = Verdict.Done, Output = output };
        var id = db.AddHistory(done, Vp9(), "Email");
        db.AddHistory(new ItemResult { Item = item, Before = 5000, After = 5000, Verdict = Verdict.Kept }, Vp9(), "Email");

        // Only the finished result counts: 5000 minus 2000 adds 3000, while the kept result, with
        // the same size before and after, adds nothing.
        Assert.Equal(saved + 3000, db.LifetimeSaved);
        var row = db.History().Single(h => h.Id == id);
        Assert.Equal((3000L, "Email", Vp9().Save()), (row.Saved, row.Label, row.Recipe));
        Assert.Equal(Path.GetDirectoryName(output), db.LastOutputFolder());

        db.DeleteHistory(id);
        Assert.DoesNotContain(db.History(), h => h.Id == id);
    }
}
