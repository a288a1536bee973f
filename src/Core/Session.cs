using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Squeeze.Core;

/// <summary>
/// The queue and the shared settings. It lives for the whole run of the program.
///
/// The window is a view of this. It shows the list, reports what the work says about
/// itself, and sends things into the list to be worked on.
/// </summary>
public static class Session
{
    public static Db Data = null!;

    /// <summary>Whether work may go on; false once the trial has ended.</summary>
    public static Func<bool> Allowed = () => true;

    public static bool LooksLikeVideo(string path) =>
        VideoExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static readonly string[] VideoExtensions =
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".asf",
        ".flv", ".mpg", ".mpeg", ".ts", ".m2ts", ".mts", ".3gp", ".3g2",
        ".ogv", ".vob", ".mxf", ".divx",
    };

    public static readonly List<Item> Items = new();

    // ---------- The shared recipe and what the strip is showing ----------

    public static Recipe Recipe { get; private set; } = new();
    public static string PresetName { get; private set; } = "";
    public static bool PresetEdited { get; private set; }

    public static void SetRecipe(Recipe recipe, string presetName, bool edited = false)
    {
        Recipe = recipe.Clone();
        PresetName = presetName;
        PresetEdited = edited;
        RecipeChanged?.Invoke();
        Replan();
    }

    /// <summary>The shared recipe was changed in the inspector.</summary>
    public static void Touch()
    {
        Recipe.Tidy();
        PresetEdited = true;
        RecipeChanged?.Invoke();
        Replan();
    }

    public static string RecipeLabel => PresetName.Length == 0
        ? "Custom settings"
        : PresetName + (PresetEdited ? " (changed)" : "");

    /// <summary>What a video is to be turned into: its own plan if it was given one, otherwise the shared recipe.</summary>
    public static Recipe RecipeFor(Item item) => item.Own ?? Recipe;

    // ---------- Events the window listens to ----------

    public static event Action? ListChanged;
    public static event Action? RecipeChanged;
    public static event Action? StateChanged;
    public static event Action? ProgressChanged;
    public static event Action? PlansChanged;
    public static event Action<Item>? ItemChanged;

    /// <summary>Whether the queue is being worked through.</summary>
    public static bool Running { get; private set; }
    public static bool Adding { get; private set; }
    public static RunControl? Control { get; private set; }
    public static Item? Current { get; private set; }
    public static double TotalSeconds;
    public static double DoneSeconds;
    public static DateTime RunStarted;
    public static event Action<List<ItemResult>, bool>? RunFinished;

    /// <summary>A run or an add is in progress - the two cannot overlap (Run checks Busy).</summary>
    public static bool Busy => Adding || Running;
    public static bool MessageIsProblem { get; private set; }
    public static List<ItemResult> LastResults { get; private set; } = new();
    public static string Message { get; private set; } = "";

    private static System.Threading.SynchronizationContext? _ui;

    /// <summary>Call from the UI thread once it exists, before anything else.</summary>
    public static void Init(Db data)
    {
        Data = data;
        _ui = System.Threading.SynchronizationContext.Current;
    }

    /// <summary>Runs on the UI thread. The run itself posts progress here.</summary>
    public static void Post(Action action)
    {
        // Already on the UI thread, or before Init: run at once. Posting from the UI thread would
        // defer the action and reorder it after later calls.
        if (_ui is null || ReferenceEquals(System.Threading.SynchronizationContext.Current, _ui))
            action();
        else
            _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// What the window should say. Always the thing that needs attention now, never a
    /// tally: the list beneath it says what is happening to each video. The window is
    /// told on the UI thread, so this may be called from any thread.
    /// </summary>
    public static void Say(string message, bool problem = false)
    {
        Message = message;
        MessageIsProblem = problem;
        Post(() => StateChanged?.Invoke());
    }

    // ---------- Adding ----------

    /// <summary>Adds the videos found at these paths, skipping any already waiting. Unreadable files are listed with the reason.</summary>
    public static async Task<List<Item>> Add(IEnumerable<string> paths, bool subfolders = true,
                                             Func<string, (Recipe? recipe, Edits edits)>? with = null)
    {
        var added = new List<Item>();
        if (!Allowed()) return added;

        // Two things being added at once would list the same file twice; wait your turn.
        while (Adding) await Task.Delay(50);
        Adding = true;
        StateChanged?.Invoke();
        try
        {
        // Only waiting items count as duplicates, so a video already done, kept or failed can be
        // added again.
        var have = new HashSet<string>(Items.Where(i => i.State == ItemState.Waiting).Select(i => i.Path),
                                       StringComparer.OrdinalIgnoreCase);
        var list = paths.ToList();

        // Off the UI thread: a folder expanded recursively can be thousands of reads and probes.
        await Task.Run(() =>
        {
            // have.Add is false for a path already in the set, which drops duplicates within this
            // add as well as ones already waiting.
            List<string> found = Expand(list, subfolders).Where(have.Add).ToList();
            {
                // Probing is per file and every one of them is independent, so it runs a few
                // at a time. Results are kept in the order found; the window is told per batch.
                for (int offset = 0; offset < found.Count; offset += 8)
                {
                    // Batches of eight, three probes at a time; the list grows eight at a time
                    // instead of once per file or once at the end.
                    string[] part = found.Skip(offset).Take(8).ToArray();
                    var items = new Item[part.Length];
                    System.Threading.Tasks.Parallel.For(0, part.Length,
                        new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 },
                        i => items[i] = new Item(part[i], Probe.Read(part[i])));

                    foreach (Item item in items)
                    {
                        (Recipe? recipe, Edits edits)? given = with?.Invoke(item.Path);
                        // Only crash recovery passes "with", to give back each video its own
                        // recipe and edits.
                        if (given is { } g)
                        {
                            item.Own = g.recipe;
                            item.Edits = g.edits;
                        }
                        if (item.HasProblem)
                        {
                            item.State = ItemState.Skipped;
                            item.Status = item.Info.Problem!;
                            item.Tone = "bad";
                        }
                    }
                    added.AddRange(items);
                    // The Items list is only changed on the UI thread; this worker thread only
                    // builds the batch.
                    Post(() =>
                    {
                        Items.AddRange(items);
                        foreach (Item item in items) MakePlan(item);
                        ListChanged?.Invoke();
                    });
                }
            }
        });
        }
        finally
        {
            // Cleared in finally so that a failing probe cannot leave every later add waiting
            // forever on the loop above.
            Adding = false;
        }

        int broken = added.Count(i => i.HasProblem);
        if (added.Count == 0)
            Say("Nothing new to add: no videos there, or they are already waiting in the list.");
        else if (broken > 0)
            Say(Fmt.Count(broken, "file", "files") + " could not be read. " +
                (broken == 1 ? "It is" : "They are") + " in the list with the reason.", problem: true);
        else
            Say("");
        StateChanged?.Invoke();
        // Thumbnails and size estimates trickle in afterwards; none of it can hold up the add.
        _ = Thumbs(added);
        StartEstimate();
        return added;
    }

    private static async Task Thumbs(List<Item> items)
    {
        foreach (Item item in items)
        {
            if (item.HasProblem) continue;
            try
            {
                // The frame is taken at a tenth of the way in, capped at 8 s: a 30 s clip gives 3
                // s, a 10 min video gives 8 s.
                item.Thumb = await Probe.Frame(item.Info, Math.Min(item.Info.Duration * 0.1, 8.0), 320, 200);
                if (item.Thumb != null) Post(() => ItemChanged?.Invoke(item));
            }
            catch (Exception ex)
            {
                Log.Write("Thumbnail: " + ex.Message);
            }
        }
    }

    /// <summary>Take them off the list. Nothing on disk is touched.</summary>
    public static void Remove(IEnumerable<Item> items)
    {
        // A video being encoded is never removed; the run still holds it and writes its result
        // back.
        var gone = new HashSet<Item>(items.Where(i => i.State != ItemState.Working));
        if (gone.Count == 0) return;
        Items.RemoveAll(gone.Contains);
        ListChanged?.Invoke();
    }

    public static void Clear()
    {
        _estimating?.Cancel();
        Items.RemoveAll(i => i.State != ItemState.Working);
        ListChanged?.Invoke();
    }

    public static void Move(Item item, int by)
    {
        int from = Items.IndexOf(item);
        // Clamped so a move past either end stops there; the "from < 0" check below covers an item
        // not in the list.
        int to = Math.Clamp(from + by, 0, Items.Count - 1);
        if (from < 0 || to == from) return;
        Items.RemoveAt(from);
        Items.Insert(to, item);
        ListChanged?.Invoke();
    }

    public static void Requeue(Item item)
    {
        // A file that could not be read stays skipped; requeueing it would only fail again.
        if (item.State == ItemState.Working || item.HasProblem) return;
        // A replaced original is the result now, so the file is read afresh before it is planned.
        if (item.Result?.ReplacedOriginal == true) item.Info = Probe.Read(item.Path);
        item.State = ItemState.Waiting;
        item.Status = item.Tone = "";
        item.Result = null;
        item.Progress = null;
        MakePlan(item);
        ItemChanged?.Invoke(item);
        StateChanged?.Invoke();
    }

    // ---------- Expanding what was dropped in ----------

    private static IEnumerable<string> Expand(IEnumerable<string> paths, bool subfolders)
    {
        foreach (string raw in paths)
        {
            string path;
            try { path = System.IO.Path.GetFullPath(raw); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { continue; }

            if (System.IO.Directory.Exists(path))
            {
                foreach (string f in EnumerateFolder(path, subfolders))
                    yield return f;
            }
            else if (System.IO.File.Exists(path) && !path.EndsWith(".squeeze-part", StringComparison.OrdinalIgnoreCase))
            {
                yield return path;
            }
        }
    }

    private static IEnumerable<string> EnumerateFolder(string root, bool subfolders)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string dir = pending.Pop();
            string[] files;
            string[] dirs;
            try
            {
                files = System.IO.Directory.GetFiles(dir);
                dirs = subfolders ? System.IO.Directory.GetDirectories(dir) : Array.Empty<string>();
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                continue;   // A locked folder is not worth failing the whole add over.
            }

            // Natural order, so "clip2" comes before "clip10".
            foreach (string f in files.OrderBy(f => f, NaturalComparer.Instance))
                if (LooksLikeVideo(f)) yield return f;

            // Pushed in reverse onto a stack so that subfolders are popped, and their videos
            // listed, in natural order.
            foreach (string d in dirs.OrderByDescending(d => d, NaturalComparer.Instance))
            {
                try
                {
                    if ((System.IO.File.GetAttributes(d) &
                         (System.IO.FileAttributes.ReparsePoint | System.IO.FileAttributes.System)) != 0)
                        continue;   // junctions, system dirs
                }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                pending.Push(d);
            }
        }
    }

    // ---------- Plans ----------

    private static void MakePlan(Item item)
    {
        Recipe recipe = RecipeFor(item);
        // The recipe is looked up first, but a video that could not be read gets no plan at all.
        if (item.HasProblem) { item.Plan = null; return; }
        item.Plan = Plan.Make(item.Info, recipe, item.Edits, item.MeasuredFor(recipe));
    }

    /// <summary>Work out every waiting video's plan again, then go looking for better numbers.</summary>
    public static void Replan()
    {
        foreach (Item item in Items.Where(i => i.State == ItemState.Waiting)) MakePlan(item);
        PlansChanged?.Invoke();
        StartEstimate();
    }

    /// <summary>Re-plan one video after its own settings change.</summary>
    public static void Replan(Item item)
    {
        MakePlan(item);
        ItemChanged?.Invoke(item);
        StartEstimate();
    }

    // ---------- Measured estimates ----------

    private static System.Threading.CancellationTokenSource? _estimating;
    /// <summary>
    /// Measures a short sample of every video that was only guessed at, and updates the
    /// plans. Runs one at a time, and not at all while the queue is running.
    /// </summary>
    public static void StartEstimate()
    {
        _estimating?.Cancel();
        // Cancelling first means a new call always stops an older estimate, even when this one
        // starts nothing.
        if (!Allowed() || Running || !Encoders.Ready) return;
        // Only the first forty waiting videos whose size is still a guess.
        var todo = Items.Where(i => i.State == ItemState.Waiting && i.Plan is { Problem: null, Guess: true })
                        .Take(40).ToList();
        if (todo.Count == 0) return;
        var cts = _estimating = new System.Threading.CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // A newer call cancels this delay, so only the last of a burst of changes does any
                // measuring.
                await Task.Delay(700, cts.Token);   // let a rapid set of changes settle first
                foreach (Item item in todo)
                {
                    // A snapshot: the shared recipe can change while this runs.
                    Recipe recipe = RecipeFor(item).Clone();
                    // Planned with 0 as the measured rate so that the sample is taken from the
                    // guess, not from an earlier measurement.
                    Plan p = Plan.Make(item.Info, recipe, item.Edits, 0);
                    if (p.Problem != null) continue;
                    long rate = await Runner.Measure(p, cts.Token);
                    if (rate <= 0) continue;
                    Post(() =>
                    {
                        // Checked on the UI thread, where recipe changes happen, so a rate
                        // measured under old settings is not stored after a change.
                        if (cts.IsCancellationRequested) return;   // the recipe changed meanwhile
                        item.SetMeasured(recipe, rate);
                        if (item.State == ItemState.Waiting)
                        {
                            MakePlan(item);
                            ItemChanged?.Invoke(item);
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Write("Estimate: " + ex);
            }
        });
    }

    // ---------- Running ----------

    public static IEnumerable<Item> Waiting => Items.Where(i => i.State == ItemState.Waiting && !i.HasProblem);

    /// <summary>Runs the queue, waiting for it to end. Safe to call from the UI thread.</summary>
    /// <returns>null when there was nothing to do.</returns>
    public static async Task<List<ItemResult>?> Run(Func<string, (ExistsKind, bool)>? askExists)
    {
        // Busy includes an add in progress, so a run never starts while the list is still growing.
        if (!Allowed() || Busy) return null;
        if (!Waiting.Any())
        {
            Say("There is nothing waiting in the list.");
            return null;
        }

        // Every recipe that will be used is checked first; the first problem stops the run.
        foreach (var recipe in Waiting.Select(RecipeFor).Distinct())
        {
            var problems = recipe.Problems();
            if (problems is { Count: > 0 })
            {
                Say(problems[0], problem: true);
                return null;
            }
        }

        _estimating?.Cancel();

        Runner.UseEverything = Data.LoadSettings().UseEverything;

        var control = Control = new RunControl { AskExists = askExists };
        var results = new List<ItemResult>();
        bool licenceEnded = false;
        Running = true;
        RunStarted = DateTime.Now;
        // Total and done seconds drive the overall progress; the plan's duration is used where it
        // has one, as it can differ from the file's length.
        TotalSeconds = Waiting.Sum(i => i.Plan?.Duration ?? i.Info.Duration);
        DoneSeconds = 0;
        Message = "";
        // Held for the whole queue, not per video.
        KeepAwake.Hold();
        // The list as it stands. Kept in the database so that a run that is cut off,
        // mid-encode, can say what was being squeezed and be put back.
        Data.JournalBegin(Waiting.Select(i => (i.Path, RecipeFor(i).Save(), i.Edits.Save(), i.Own != null)));
        StateChanged?.Invoke();

        try
        {
            while (!control.Cancelled)
            {
                if (!Allowed())
                {
                    // The trial ended: whatever is still waiting is left in the list.
                    licenceEnded = Waiting.Any();
                    break;
                }
                // The next waiting video is picked afresh each time, so videos added, removed or
                // moved mid-run are taken into account.
                Item? item = Waiting.FirstOrDefault();
                if (item == null) break;
                Recipe recipe = RecipeFor(item).Clone();   // snapshot: the shared one can be edited mid-run

                item.State = ItemState.Working;
                item.Status = "";
                item.Progress = new Progress();
                Current = item;
                ItemChanged?.Invoke(item);
                StateChanged?.Invoke();

                double length = item.Plan?.Duration ?? item.Info.Duration;
                var r = await Task.Run(() => Runner.Run(item, recipe, control,
                    p => Post(() => { item.Progress = p; ProgressChanged?.Invoke(); }),
                    part => Data.JournalStart(item.Path, part)));
                // A skip that came once the encode was over, while the result was checked or
                // saved, ends with this video rather than throwing away the next one's encode.
                control.SkipCurrent = false;

                // The item is off the journal now, either way, so the crash recovery can
                // never report a video that was not being squeezed as interrupted.
                Data.JournalDone(item.Path);
                Current = null;
                item.Progress = null;
                item.Result = r;
                // Counted even for a cancelled or failed video, so the overall progress moves past
                // it.
                DoneSeconds += length;
                Show(r);

                // A cancelled video is not added to the results and leaves no history.
                if (r.Verdict == Verdict.Cancelled)
                {
                    // Stopped: put it back exactly as it was, so pressing Start again
                    // carries on where this left off.
                    item.State = ItemState.Waiting;
                    item.Status = "";
                    ItemChanged?.Invoke(item);
                    break;
                }
                results.Add(r);

                if (r.Verdict is Verdict.Done or Verdict.Kept)
                {
                    // A video with its own recipe is labelled by its goal; the rest by the shared
                    // preset's label.
                    Data.AddHistory(r, recipe, item.Own != null ? recipe.GoalLabel : RecipeLabel);
                    if (r.Output.Length > 0)
                    {
                        var s = Data.LoadSettings();
                        s.LastOutputFolder = System.IO.Path.GetDirectoryName(r.Output) ?? "";
                        Data.SaveSettings(s);
                    }
                }
                ItemChanged?.Invoke(item);
                StateChanged?.Invoke();
            }
        }
        finally
        {
            KeepAwake.Release();
            Log.Write(KeepAwake.Held ? "Queue ended; the keep-awake request is STILL HELD" : "Queue ended; keep-awake request released.");
            // The journal is cleared however the run ends; only a process that dies mid-run leaves
            // rows for Recover.
            Data.JournalClear();
            Running = false;
            Control = null;
            Current = null;
        }

        LastResults = results;
        Say(Summary(results, control.Cancelled, licenceEnded),
            licenceEnded || results.Any(r => r.Verdict is Verdict.Skipped or Verdict.Failed || r.TargetMissed));
        RunFinished?.Invoke(results, licenceEnded);
        return results;
    }

    /// <summary>What a finished video asks for, put in view: its size, how long it took,
    /// or why it was not done.</summary>
    public static void Show(ItemResult r)
    {
        Item item = r.Item;
        switch (r.Verdict)
        {
            case Verdict.Done:
                item.State = ItemState.Done;
                item.Status = $"{Squeeze.Core.Fmt.Size(r.After)}  ({Fmt.Change(r.Before, r.After)})  in {Fmt.Duration(r.Took)}" +
                              (r.TargetMissed ? "  ·  over the target" : "");
                item.Tone = r.TargetMissed ? "watch" : "good";
                break;
            case Verdict.Kept:
                item.State = ItemState.Kept;
                item.Status = r.Reason;
                item.Tone = "watch";
                break;
            case Verdict.Cancelled:
                break;
            default:
                item.State = r.Verdict == Verdict.Failed ? ItemState.Failed : ItemState.Skipped;
                item.Status = r.Reason;
                item.Tone = "bad";
                break;
        }
    }

    public static string Summary(List<ItemResult> results, bool cancelled = false, bool licenceEnded = false)
    {
        int done = results.Count(r => r.Verdict == Verdict.Done);
        int kept = results.Count(r => r.Verdict == Verdict.Kept);
        int could = results.Count(r => r.Verdict is Verdict.Skipped or Verdict.Failed);
        long before = results.Where(r => r.Verdict == Verdict.Done).Sum(r => r.Before);
        long after = results.Where(r => r.Verdict == Verdict.Done).Sum(r => r.After);

        var parts = new List<string> { licenceEnded ? "The trial ended, so the rest of the queue was not started." :
                                       cancelled ? "Stopped." : "Finished." };
        // Saved is never shown below zero, even if the outputs together are larger.
        if (done > 0) parts.Add($"{Fmt.Count(done, "video", "videos")} done: {Fmt.Size(before)} → {Fmt.Size(after)}, {Fmt.Size(Math.Max(0, before - after))} saved.");
        if (kept > 0) parts.Add(Fmt.Count(kept, "original", "originals") + " left as " + (kept == 1 ? "it was" : "they were") + " (already small enough, or the result was no smaller).");
        if (could > 0) parts.Add($"{could:N0} not done; the list says why.");
        if (results.Any(r => r.TargetMissed)) parts.Add($"{results.Count(r => r.TargetMissed):N0} over the target size.");
        return string.Join(" ", parts);
    }

    // ---------- Crash recovery ----------

    /// <summary>
    /// If the work was stopped while a video was being squeezed, remove any unfinished
    /// output, and put the videos that were still waiting back in the list, with the
    /// settings they had. Run once at start up, before anything else is added.
    ///
    /// Only files ending in .squeeze-part are removed; the original is never touched.
    /// </summary>
    public static async Task<int> Recover()
    {
        List<JournalRow> rows = Data.Journal();
        if (rows.Count == 0) return 0;

        int removed = 0;
        foreach (JournalRow row in rows)
        {
            // Only ".squeeze-part" files are deleted, whatever the journal row says, so a bad row
            // can never remove an original.
            if (!row.Part.EndsWith(".squeeze-part", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (System.IO.File.Exists(row.Part)) { System.IO.File.Delete(row.Part); removed++; }
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                Log.Write("Could not remove the unfinished file " + row.Part + ": " + e.Message);
            }
        }
        // Cleared before re-adding, so a crash during recovery does not repeat it.
        Data.JournalClear();
        Log.Write($"Recovery: {rows.Count} video(s) were unfinished when Squeeze last stopped; {removed} unfinished file(s) removed.");

        if (!Allowed()) return 0;   // the trial has ended; nothing more is done in the background
        var back = rows.Where(r => System.IO.File.Exists(r.Path))
                       .ToDictionary(r => r.Path, r => r, StringComparer.OrdinalIgnoreCase);
        if (back.Count == 0) return 0;

        string shared = Recipe.Save();
        var added = await Add(back.Keys, subfolders: false, with: path =>
        {
            if (!back.TryGetValue(path, out JournalRow? r)) return (null, new Edits());
            // A row is given its own recipe when it had one, or when its saved recipe differs from
            // today's shared one, so it is encoded as it would have been.
            bool own = r.Own || (r.Recipe.Length > 0 && r.Recipe != shared);
            return (own ? Recipe.Load(r.Recipe) : null, Edits.Load(r.Edits));
        });

        if (added.Count > 0)
            Say("Squeeze was stopped while it was working last time. " +
                (removed > 0 ? "The unfinished file was removed, and " : "") +
                Fmt.Count(added.Count, "video is", "videos are") + " back in the queue. No original was touched.",
                problem: true);
        return added.Count;
    }
}
