namespace Crumbs.Core;

// One charge reading: when, how full, and whether the charger was in.
public sealed record ChargePoint(DateTime Time, int Percent, bool PluggedIn);

// Everything the battery report found about the battery, flattened for the page.
public sealed class BatteryReportInfo
{
    /// <summary>
    /// With no packs both sums are zero, so HealthPercent is null, and CycleCount is null too.
    /// </summary>
    public List<BatteryPack> Batteries { get; init; } = [];
    public List<CapacityPoint> History { get; init; } = [];
    public List<ChargePoint> RecentCharge { get; init; } = [];
    public TimeSpan? RuntimeNow { get; init; }
    public TimeSpan? RuntimeWhenNew { get; init; }

    // All the batteries added together, which is how a two-pack machine shows one
    // number: a person asking "how healthy is my battery" wants one answer.
    public long DesignCapacity => Batteries.Sum(b => b.DesignCapacity);
    /// <summary>
    /// Summed like DesignCapacity: packs of 50000 and 40000 design holding 45000 and 30000 give
    /// 75000 of 90000, which is 83 percent after integer division.
    /// </summary>
    public long FullChargeCapacity => Batteries.Sum(b => b.FullChargeCapacity);

    // Capacity the battery holds today against capacity it was new with, as a
    // whole percentage. Null when a number is missing, so a page can say nothing
    // instead of reporting a health of zero.
    public int? HealthPercent => DesignCapacity <= 0 || FullChargeCapacity <= 0
        ? null
        : (int)Math.Min(100, FullChargeCapacity * 100 / DesignCapacity);

    // The most-cycled pack: Windows keeps a separate count per battery, but a person
    // asking how worn the battery is wants the worst of them, not an average.
    public int? CycleCount => Batteries.Max(b => b.CycleCount);

    // A word for the headline number, because a percentage on its own says nothing
    // to most people.
    public string Condition => HealthPercent is < 60 ? "Replace soon"
        : HealthPercent is < 80 ? "Worn"
        : "Normal";
}
