namespace Crumbs.Core;

/// <summary>One point of usage over time, for a sparkline.</summary>
public sealed record UsagePoint(DateTime T, double Cpu, double Mem);
