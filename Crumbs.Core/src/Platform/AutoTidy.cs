using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// The automatic tidy: old screenshots go to Pictures\Screenshots and old downloads to
/// Downloads\Older. Files are moved, never deleted; installers and copies stay suggestions.
/// </summary>
public static class AutoTidy
{
    /// <summary>The folder inside Downloads that old downloads are filed into.</summary>
    internal const string OlderName = "Older";

    public static List<TidyMove> Plan() => Plan(TidySuggestions.Scan(), TidyPlaces.Current);

    internal static List<TidyMove> Plan(IReadOnlyList<TidySuggestion> suggestions, TidyPlaces places)
    {
        var now = DateTime.UtcNow;
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<TidyMove> moves = [];
        foreach (var s in suggestions)
        {
            var folder = Target(s.Kind, places);
            if (folder is null) continue;
            moves.Add(new TidyMove(s.Path, FreeName(folder, s.Name, planned), s.Kind, s.IsFolder, now));
        }
        return moves;
    }

    public static List<TidyMoveResult> Apply(IReadOnlyList<TidyMove> plan) => Apply(plan, TidyPlaces.Current, CancellationToken.None);

    /// <summary>
    /// Each move is checked again as it runs: the file must still sit where it was suggested,
    /// unchanged since the plan was made, and go only where its kind is filed. Nothing is overwritten.
    /// </summary>
    internal static List<TidyMoveResult> Apply(IReadOnlyList<TidyMove> plan, TidyPlaces places, CancellationToken ct)
    {
        List<TidyMoveResult> results = [];
        foreach (var move in plan)
        {
            ct.ThrowIfCancellationRequested();
            results.Add(new TidyMoveResult(move, Move(move, places)));
        }
        return results;
    }

    static TidyMoveOutcome Move(TidyMove move, TidyPlaces places)
    {
        if (!File.Exists(move.From) && !Directory.Exists(move.From)) return TidyMoveOutcome.Missing;
        var folder = Target(move.Kind, places);
        if (!TidySuggestions.MayRecycle(move.From, places) || folder is null
            || !TidySuggestions.Same(Path.GetDirectoryName(move.To) ?? "", folder)) return TidyMoveOutcome.Failed;
        // Something written to since the plan is in use again.
        if (Disk.Inspect(move.From, stopAfter: move.StampUtc) is not { Complete: true } walk || walk.NewestUtc > move.StampUtc)
            return TidyMoveOutcome.Changed;
        if (File.Exists(move.To) || Directory.Exists(move.To)) return TidyMoveOutcome.Failed;
        try
        {
            Directory.CreateDirectory(folder);
            if (move.IsFolder) Directory.Move(move.From, move.To);
            else File.Move(move.From, move.To);
            return TidyMoveOutcome.Moved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return TidyMoveOutcome.Failed; }
    }

    /// <summary>Where a kind is filed: the Screenshots folder (unless it lies on the Desktop, which is
    /// what is being tidied) or Pictures\Screenshots, and Downloads\Older. Other kinds are not moved.</summary>
    static string? Target(TidyKind kind, TidyPlaces places) => kind switch
    {
        TidyKind.OldScreenshot when places.Screenshots is { } s && places.ScreenshotsOnDesktop is null
                                    && (places.Desktop is null || !TidySuggestions.Same(s, places.Desktop)) => s,
        TidyKind.OldScreenshot => places.Pictures is { } p ? Path.Combine(p, "Screenshots") : null,
        TidyKind.OldDownload => places.Downloads is { } d ? Path.Combine(d, OlderName) : null,
        _ => null,
    };

    /// <summary>The name in the folder, or "name (2).ext" and on when it is taken.</summary>
    static string FreeName(string folder, string name, HashSet<string> planned)
    {
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path) || planned.Contains(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        planned.Add(path);
        return path;
    }
}
