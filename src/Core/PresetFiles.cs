using System.IO;
using System.Text.Json;

namespace Squeeze.Core;

/// <summary>
/// Portable preset files - plain JSON anyone can share or paste: the app, a version, and each
/// preset's name, about and settings.
/// </summary>
public static class PresetFiles
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class Entry
    { public string Name { get; set; } = ""; public string About { get; set; } = ""; public JsonElement Settings { get; set; } }

    private sealed class Doc
    {
        public string App { get; set; } = "Squeeze";
        public int Version { get; set; } = 1;
        public List<Entry> Presets { get; set; } = [];
    }

    public static int Export(IReadOnlyList<Preset> presets, string file)
    {
        var doc = new Doc { Presets = presets.Select(p => new Entry
        {
            Name = p.Name,
            About = p.About,
            Settings = JsonDocument.Parse(Recipe.Load(p.Recipe).Save()).RootElement,
        }).ToList() };
        File.WriteAllText(file, JsonSerializer.Serialize(doc, Json));
        return presets.Count;
    }

    /// <summary>Adds what isn't there yet, keeping names unique - a collision gets " (2)". Returns the names that were added.</summary>
    public static List<string> Import(Db db, string file)
    {
        Doc? doc;
        try { doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(file)); }
        catch (JsonException) { throw new InvalidDataException("This is not a Squeeze preset file."); }
        // A wrong app tag and a null document both fail here with the same message as malformed
        // JSON.
        if (doc?.App != "Squeeze") throw new InvalidDataException("This is not a Squeeze preset file.");

        var added = new List<string>();
        // Entries with blank names are skipped.
        foreach (var e in doc.Presets.Where(e => e.Name.Trim().Length > 0))
        {
            var name = e.Name.Trim();
            // Tries "Name (2)", "Name (3)"... until no existing preset matches ignoring case.
            for (var n = 2; db.Preset(name) != null; n++) name = $"{e.Name.Trim()} ({n})";
            // about is passed as given, so the imported note is stored on the new row.
            db.SavePreset(name, Recipe.Load(e.Settings.GetRawText()).Save(), e.About);
            added.Add(name);
        }
        return added;
    }
}
