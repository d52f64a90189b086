namespace Crumbs.Core;

/// <summary>One peak-memory reading: the largest app and its memory at that time.</summary>
public sealed record MemoryEvent(DateTime Date, string LargestName, ulong LargestBytes);

/// <summary>
/// One change to a running app. <paramref name="Kind"/> describes the change (the host maps it to
/// display copy); <paramref name="IsSystem"/> marks system apps.
/// </summary>
public sealed record AppEvent(DateTime Date, string App, string Kind, bool IsSystem);
