using System.IO;

namespace Crumbs.Core;

// Everything the list can tell about one item: which file, what kind of thing
// it is, and why it was suggested.
public sealed class TidySuggestion
{
    /// <summary>
    /// A new Guid per instance, not taken from Path, so two suggestions for the same file still
    /// have distinct Ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Path { get; init; } = "";
    public string Reason { get; init; } = "";
    public TidyKind Kind { get; init; }
    public bool IsFolder { get; init; }
    public long Bytes { get; init; }
    public DateTime Date { get; init; }
    public string? Kept { get; init; }                // the other copy, for duplicates
    public string? App { get; init; }                 // whose files these are, when known

    // What the list shows: the file or folder name without its path.
    public string Name => System.IO.Path.GetFileName(Path);
}

// One file Tidy moved: where it was, where it went, what kind of thing it is,
// and when.
public sealed record TidyMove(string From, string To, TidyKind Kind, bool IsFolder, DateTime StampUtc);

public sealed record TidyMoveResult(TidyMove Move, TidyMoveOutcome Outcome)
{
    /// <summary>
    /// Any other outcome counts as not moved.
    /// </summary>
    public bool Moved => Outcome == TidyMoveOutcome.Moved;
}
