/*
 * Parses a hand-written powercfg battery report and checks what BatteryReport derives from it: the
 * usable packs, the health percentage, the capacity history, the recent charge and the runtimes. A
 * report whose Batteries element is empty parses to null.
 */
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>The battery report powercfg writes as XML, as the Health page reads it.</summary>
public class BatteryReportTests
{
    [Fact]
    public void ParseReadsPacksHistoryChargeAndRuntimes()
    {
        var report = BatteryReport.Parse("""
            <BatteryReport xmlns="http://schemas.microsoft.com/battery/2012">
              <Batteries>
                <Battery><Id>DELL 1</Id><Chemistry>LIon</Chemistry><DesignCapacity>50000</DesignCapacity>
                  <FullChargeCapacity>40000</FullChargeCapacity><CycleCount>312</CycleCount></Battery>
                <Battery><Id>Empty</Id><DesignCapacity>0</DesignCapacity><FullChargeCapacity>0</FullChargeCapacity></Battery>
              </Batteries>
              <History>
                <HistoryEntry LocalStartDate="2026-06-01T00:00:00" DesignCapacity="50000" FullChargeCapacity="42000" />
                <HistoryEntry LocalStartDate="2026-01-01T00:00:00" DesignCapacity="50000" FullChargeCapacity="48000" />
                <HistoryEntry LocalStartDate="2026-03-01T00:00:00" DesignCapacity="50000" FullChargeCapacity="0" />
              </History>
              <RecentUsage><UsageEntry LocalTimestamp="2026-06-02T10:00:00" Ac="1" ChargeCapacity="30000" FullChargeCapacity="40000" /></RecentUsage>
              <RuntimeEstimates>
                <FullChargeCapacity><ActiveRuntime>PT2H30M</ActiveRuntime></FullChargeCapacity>
                <DesignCapacity><ActiveRuntime>PT0S</ActiveRuntime></DesignCapacity>
              </RuntimeEstimates>
            </BatteryReport>
            """)!;

        // The pack with zero design and zero full charge capacity is dropped, so one pack remains.
        var pack = Assert.Single(report.Batteries);
        // The chemistry code LIon is shown as Lithium-ion.
        Assert.Equal(("Lithium-ion", 312), (pack.Chemistry, pack.CycleCount));
        // Health is full charge over design capacity: 40000 / 50000 = 80%.
        Assert.Equal(80, report.HealthPercent);
        // History is sorted by start date and the entry with zero full charge capacity is dropped,
        // so the earlier 48000 comes before the later 42000 even though the XML lists them the
        // other way round.
        Assert.Equal([48000L, 42000L], report.History.Select(p => p.FullChargeCapacity));
        // Percent is ChargeCapacity over FullChargeCapacity, 30000 / 40000 = 75, and Ac="1" reads
        // as plugged in.
        Assert.Equal((75, true), (report.RecentCharge[0].Percent, report.RecentCharge[0].PluggedIn));
        // PT2H30M is an ISO 8601 duration: 2 × 60 + 30 = 150 minutes.
        Assert.Equal(TimeSpan.FromMinutes(150), report.RuntimeNow);
        // A zero runtime, PT0S, comes back as null rather than as zero.
        Assert.Null(report.RuntimeWhenNew);
        Assert.Null(BatteryReport.Parse("<BatteryReport><Batteries /></BatteryReport>"));
    }
}
