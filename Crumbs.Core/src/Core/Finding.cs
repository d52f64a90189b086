namespace Crumbs.Core;

/// <summary>
/// A scored observation: <see cref="Title"/>/<see cref="Subtitle"/> are the display copy, kept
/// data-only so Core stays UI-free. <see cref="ScorePenalty"/> is how much the score drops
/// because of it — defaulting to the severity's weight.
/// </summary>
public sealed class Finding
{
    /// <summary>
    /// Generated per instance, so two findings with identical content still have distinct ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public Severity Severity { get; init; }

    public string Title { get; init; } = "";

    public string Subtitle { get; init; } = "";

    /// <summary>Icon glyph key; the host maps it to an SVG.</summary>
    public string Icon { get; init; } = "Info";

    public string? FixLabel { get; init; }

    public FixAction? Fix { get; init; }

    /// <summary>Score penalty; null uses the severity's weight.</summary>
    public int? Penalty { get; init; }

    /// <summary>
    /// An explicit Penalty, including 0, overrides the severity weight; only null falls back.
    /// </summary>
    public int ScorePenalty => Penalty ?? Severity.Penalty();
}
