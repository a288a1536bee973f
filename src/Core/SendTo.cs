using System.Linq;

namespace Squeeze.Core;

// Adds and removes the app's entries in the user's "Send to" menu, which is a
// folder of ordinary shortcut files.  The shortcuts are made through Windows
// Script Host (WScript.Shell) by late binding, so that no package is needed.
// Nothing here runs the app; the menu launches it.

public static class SendTo
{
    /// <summary>The open entry's name, so that it's recognised (and replaced, and
    /// removed) rather than confused with a preset entry's.</summary>
    public const string OpenName = "Compress with Squeeze";

    /// <summary>This app's stem for preset entries' names: "Squeeze - {preset
    /// name}", because its other entry has no such prefix (it doesn't carry a
    /// preset's name at all).</summary>
    const string PresetPrefix = "Squeeze - ";

    /// <summary>The "Send to" folder: the one Windows resolves for the signed-in
    /// user, so that it agrees with where Explorer looks.  SQUEEZE_SENDTO_DIR,
    /// when set, overrides it.</summary>
    static string Folder
    {
        get
        {
            var overridden = System.Environment.GetEnvironmentVariable("SQUEEZE_SENDTO_DIR");
            // A variable that is set but empty counts as unset. The folder is looked up again on
            // every use, so a change to the variable takes effect at once.
            if (overridden is { Length: > 0 }) return overridden;
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.SendTo);
        }
    }

    /// <summary>The shortcut file for an entry of the given name.</summary>
    static string LinkFile(string name) => System.IO.Path.Combine(Folder, name + ".lnk");

    /// <summary>Whether the open entry's shortcut is there now (hence no second
    /// one is made, and enabling twice is the same as once).</summary>
    public static bool OpenExists => System.IO.File.Exists(LinkFile(OpenName));

    /// <summary>A preset's name made safe to be a file name: the characters a
    /// file name can't carry are dropped, and leading and trailing spaces are
    /// trimmed.</summary>
    static string Safe(string preset) =>
        string.Concat(preset.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();

    /// <summary>The shortcut name for a preset's entry: "Squeeze - " and the
    /// name made safe.</summary>
    public static string PresetEntry(string preset) => PresetPrefix + Safe(preset);

    /// <summary>Creates, or overwrites, one entry: a shortcut that runs this
    /// app with the given arguments, with the app's folder as its working
    /// directory.</summary>
    static void Create(string name, string arguments, string description)
    {
        // Both lookups can fail before any shortcut file is touched, so the folder is left as it
        // was.
        var path = System.Environment.ProcessPath
            ?? throw new System.InvalidOperationException("The program's own path is not known.");
        var shell = System.Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new System.InvalidOperationException("Windows Script Host is not available on this PC.");
        // Declared outside the try so that the finally can release the shell object. It stays null
        // if creating the object throws, and then there is nothing to release.
        dynamic? shortcut = null;
        var link = LinkFile(name);
#pragma warning disable IDE0059 // dynamic's members aren't found by IDE0059's read of the code
        try
        {
            shortcut = System.Activator.CreateInstance(shell)!;
            var made = shortcut!.CreateShortcut(link);
            made.TargetPath = path;
            made.Arguments = arguments;
            // The app starts in its own folder, not in the folder of the videos it is sent.
            made.WorkingDirectory = System.IO.Path.GetDirectoryName(path);
            made.Description = description;
            // Save writes over a file of the same name, so calling this twice still leaves one
            // entry.
            made.Save();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(made);
        }
        finally
        {
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        }
#pragma warning restore IDE0059
    }

    /// <summary>Adds the fixed entry.</summary>
    public static void CreateOpen() => Create(OpenName, "", "Add the selected videos to Squeeze");

    /// <summary>Removes the fixed entry; removing one that isn't there is not an
    /// error (it's how the preference is switched off when already off).</summary>
    public static void RemoveOpen()
    {
        if (System.IO.File.Exists(LinkFile(OpenName))) System.IO.File.Delete(LinkFile(OpenName));
    }

    /// <summary>The preset entries that are there now: the base names of the
    /// shortcuts whose names start with the preset prefix (which the fixed
    /// entry's doesn't), so that they can be compared with PresetEntry's.</summary>
    public static System.Collections.Generic.List<string> PresetEntries()
    {
        try
        {
            // The pattern matches only prefixed names, so the open entry and other programs'
            // shortcuts are never listed, and Sync never deletes them.
            return [.. System.IO.Directory.GetFiles(Folder, PresetPrefix + "*.lnk")
                .Select(static f => System.IO.Path.GetFileNameWithoutExtension(f))];
        }
        catch (System.IO.IOException)
        {
            // The folder is missing: there are no entries in it.
            return [];
        }
    }

    /// <summary>Brings the preset entries into step with the presets
    /// pinned: an entry for every pinned one, and every made one that isn't
    /// pinned now is removed.  Safe to call when already in step — each entry
    /// is rewritten the same way.</summary>
    public static void Sync(System.Collections.Generic.IEnumerable<string> pinnedPresets)
    {
        // Name → preset, keeping the first when two pinned presets have names that
        // aren't case-distinct on this folder (which can't be two different files).
        var wanted = pinnedPresets.Where(static p => Safe(p).Length > 0)
            .DistinctBy(PresetEntry, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(PresetEntry, static p => p, System.StringComparer.OrdinalIgnoreCase);
        foreach (var existing in PresetEntries())
        {
            // Stale entries are removed first. The comparison ignores case, so a kept entry whose
            // case differs is not deleted here; Create rewrites it below.
            if (!wanted.ContainsKey(existing)) System.IO.File.Delete(LinkFile(existing));
        }
        // Example: the pinned preset 'Say "hi": v2 ' is saved as "Squeeze - Say hi v2". It runs
        // with --run-preset "Say hi: v2 ", so the argument keeps the colon and the spaces that the
        // file name loses.
        foreach (var (name, preset) in wanted)
        {
            // The entry names the preset with --run-preset.  Quoted, so that a
            // name with a space is one argument; quotes inside the name are
            // dropped.
            Create(name, "--run-preset \"" + preset.Replace("\"", "") + "\"",
                "Run the Squeeze preset \"" + preset + "\" on the selected videos");
        }
    }
}
