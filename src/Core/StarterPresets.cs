namespace Squeeze.Core;

/// <summary>The presets a new installation starts with. Db seeds them once; after that they are the person's to rename or delete.</summary>
public static class StarterPresets
{
    public static IEnumerable<(string Name, string About, Recipe Recipe)> All()
    {
        yield return ("Email", "Under 25 MB, which most email services take as an attachment. Plays everywhere.",
            new Recipe { Goal = GoalKind.Size, TargetMb = 25 });
        yield return ("Chat", "Under 9 MB, for chat apps with a small limit. Plays everywhere.",
            new Recipe { Goal = GoalKind.Size, TargetMb = 9 });
        yield return ("Half the size", "About half the size of the original, whatever that is.",
            new Recipe { Goal = GoalKind.Percent, Percent = 50 });
        yield return ("Keep for good", "High quality in HEVC, for videos to keep rather than send.",
            new Recipe { Goal = GoalKind.Quality, Quality = QualityLevel.High, Codec = Codec.Hevc });
    }
}
