namespace Crumbs.Core;

/// <summary>The action a finding's fix button performs — a closed set the host maps to UI.</summary>
public abstract record FixAction
{
    public sealed record RemoveStartup(IReadOnlyList<StartupItem> Items) : FixAction;

    public sealed record Quit(ProcessGroup Group) : FixAction;

    /// <summary>
    /// Carries no data, so any two Clean instances compare equal as records.
    /// </summary>
    public sealed record Clean : FixAction;

    public sealed record Open(Page Page) : FixAction;

    public sealed record OpenUri(string Uri) : FixAction;
}
