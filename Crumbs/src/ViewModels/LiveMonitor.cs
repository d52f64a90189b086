/*
 * Polls the backend on a DispatcherTimer and keeps rolling CPU, memory-fraction and pressure
 * histories, each capped at HistoryLength entries, for the view to draw. Each sample swaps in new
 * history lists instead of editing the old ones. Unless Quiet is set, it then raises change
 * notifications for the stats, histories and formatted values and fires Ticked. Start takes one
 * sample at once and arms the timer, and SetActive and Quiet together choose a 2 or 8 second
 * interval. Outside demo mode, every reading after the first is also added to the HistoryStore.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Crumbs.Core;

namespace Crumbs.ViewModels;

/// <summary>Samples CPU, memory and memory pressure every two seconds while active (every eight otherwise),
/// and keeps the last readings of each so the view can draw them.</summary>
public sealed class LiveMonitor : ObservableObject
{
    public const int HistoryLength = 60;
    private readonly IBackend backend;
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// Stays true until the first non-demo sample, which is stored in Stats but pushed into no
    /// history.
    /// </summary>
    private bool first = true;
    private readonly HistoryStore history;

    public LiveMonitor(IBackend backend, HistoryStore history)
    {
        this.backend = backend;
        this.history = history;
        timer.Tick += (_, _) => Sample();
    }

    public LiveStats Stats { get; private set; } = new();
    public List<double> CpuHistory { get; private set; } = new();
    public List<double> MemoryHistory { get; private set; } = new();
    public List<int> PressureHistory { get; private set; } = new();

    /// <summary>
    /// For example, 8 GiB used of 16 GiB gives 0.5 here and "50%" in MemoryPercent; a zero total
    /// gives 0 and "–".
    /// </summary>
    public double MemoryFraction => Stats.MemoryTotal <= 0 ? 0 : Stats.MemoryUsed / (double)Stats.MemoryTotal;
    public string MemoryPercent => Stats.MemoryTotal <= 0 ? "–" : $"{(int)Math.Round(MemoryFraction * 100)}%";
    public string MemoryGB => $"{Stats.MemoryUsed / (double)(1024L * 1024 * 1024):0.0} GB";
    public string CpuPercent => $"{(int)Math.Round(Stats.CpuPercent)}%";

    public event Action? Ticked;

    public void Start()
    {
        // Without this guard, a second Start would take an extra sample.
        if (timer.IsEnabled) return;
        Sample();
        SetActive(!quiet);
    }

    public void SetActive(bool active)
    {
        timer.Interval = TimeSpan.FromSeconds(active && !quiet ? 2 : 8);
        timer.Start();
    }

    public bool Quiet
    {
        get => quiet;
        set
        {
            if (quiet == value) return;
            quiet = value;
            // Only retimes a timer that is already running, so changing Quiet before Start does
            // not begin sampling.
            if (timer.IsEnabled) SetActive(!value);
            // Samples taken while quiet were not announced; show the latest one now.
            if (!value) Notify();
        }
    }

    private bool quiet;

    private void Notify()
    {
        OnPropertyChanged(nameof(Stats));
        OnPropertyChanged(nameof(CpuHistory));
        OnPropertyChanged(nameof(MemoryHistory));
        OnPropertyChanged(nameof(PressureHistory));
        OnPropertyChanged(nameof(MemoryFraction));
        OnPropertyChanged(nameof(MemoryPercent));
        OnPropertyChanged(nameof(MemoryGB));
        OnPropertyChanged(nameof(CpuPercent));
        Ticked?.Invoke();
    }

    private void Sample()
    {
        // Demo data already has its full shape; its live reading just continues that shape.
        var s = backend.SampleLive();
        var fraction = s.MemoryTotal > 0 ? s.MemoryUsed / (double)s.MemoryTotal : 0;
        if (Demo.Active)
        {
            // The demo history is seeded once, on the first sample; later demo samples just push
            // onto it.
            if (CpuHistory.Count == 0)
            {
                var (cpu, mem) = Demo.LiveHistory();
                CpuHistory = cpu;
                MemoryHistory = mem;
                // Pressure is filled with 1 for each seeded point so that all three histories stay
                // the same length.
                PressureHistory = Enumerable.Repeat(1, cpu.Count).ToList();
            }
        }
        else
        {
            if (first) { first = false; Stats = s; return; }   // the first reading has nothing to measure against
            history.Add(s.CpuPercent / 100, fraction);
        }
        CpuHistory = Push(CpuHistory, s.CpuPercent / 100);
        MemoryHistory = Push(MemoryHistory, fraction);
        PressureHistory = Push(PressureHistory, s.PressureLevel);
        Stats = s;
        if (!quiet) Notify();
    }

    private static List<T> Push<T>(List<T> list, T value)
    {
        // The copy gives bound views a new list reference. At 60 entries, adding one makes 61, and
        // the oldest entry is removed from the front.
        var next = new List<T>(list) { value };
        if (next.Count > HistoryLength) next.RemoveRange(0, next.Count - HistoryLength);
        return next;
    }
}
