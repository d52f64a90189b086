using System.Collections.Generic;
using System.Linq;

namespace Crumbs.Core;

/// <summary>What each browser keeps — cache, cookies, history, and so on.</summary>
public sealed class BrowserPrivacy
{
    public string Browser { get; init; } = "";
    public OwnerApp Owner { get; set; }
    public Dictionary<PrivacyKind, CleanItem> Items { get; } = new();

    /// <summary>
    /// A kind with no entry counts as zero bytes.
    /// </summary>
    public long Bytes(PrivacyKind k) => Items.TryGetValue(k, out var i) ? i.Bytes : 0;
    /// <summary>
    /// Sums only the kinds present, so it is zero when Items is empty.
    /// </summary>
    public long TotalBytes => Items.Values.Sum(i => i.Bytes);

    /// <summary>What clearing cannot reach — a synced archive or a local index.</summary>
    public string? HistoryNote { get; init; }
}
