using System.Diagnostics;
using System.Runtime.InteropServices;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.ViewModels;
using Crumbs.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Page = Crumbs.Core.Page;
namespace Crumbs.Views;

/// <summary>Hands-on tools run from the command line: screenshots, a page-switching bench and an idle and memory check.</summary>
/// <remarks>Nothing here runs in normal use.</remarks>
public static class Tools
{
    /// <summary>
    /// Returns an HRESULT; 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines,
        byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);

    /// <summary>Runs the tool behind the command line, when there is one; does nothing otherwise.</summary>
    /// <remarks><paramref name="window"/> is called at the moment it is needed rather than handed over
    /// now: the window may not exist yet when this is first called.</remarks>
    public static void RunFromCommandLine(AppModel m, Func<Window?> window)
    {
        // Only the first option set runs. The task is not awaited, so an exception inside it is
        // not reported here.
        if (Options.SnapshotFolder is { } folder) _ = Snapshot(m, window, folder);
        else if (Options.Bench) _ = Bench(m);
        else if (Options.Perf) _ = Perf(m);
        else if (Options.Popup) _ = SamplePopups();
    }

    /// <summary>Shows one of each kind of pop-up for screenshots, without waiting for a scan or an event to make them.</summary>
    private static async Task SamplePopups()
    {
        // Let the main window create itself first.
        await Task.Delay(2000);
        // A copy with Raised set now, since the array's times were fixed when the class was set
        // up.
        foreach (var a in SampleAlerts) Popups.Show(a with { Raised = DateTime.Now });
    }

    // Made-up alerts, one of each kind, for the screenshots and the pop-up check.
    private static readonly Alert[] SampleAlerts =
    [
        new(NoticeKind.RecycleBinBig, "The Recycle Bin holds 6.4 GB",
            "Those files still take up space. Empty it from Cleanup when you're sure.", DateTime.Now),
        new(NoticeKind.NewStartupItem, "Spotify now starts with Windows",
            "If you don't need it at startup, you can turn it off in Startup.", DateTime.Now),
    ];

    /// <summary>
    /// Returns once a scan has completed and none is running; it never gives up.
    /// </summary>
    private static async Task WaitForScan(AppModel m)
    {
        while (!m.HasScanned || m.Scanning) await Task.Delay(200);
    }

    /// <summary>Writes what the window looks like to pictures, once for each theme.</summary>
    private static async Task Snapshot(AppModel m, Func<Window?> window, string folder)
    {
        Directory.CreateDirectory(folder);
        // Take whatever the scan has filled in first.
        await WaitForScan(m);

        var s = Options.SnapshotSize ?? new PixelSize(1240, 880);
        // Front of everything, because whatever is on top of the screen is otherwise what the picture shows.
        if (window() is { } main)
        {
            // In layout units, not screen pixels.
            main.Width = s.Width; main.Height = s.Height;
            main.Topmost = true;
            main.Activate();
        }
        // The pointer is left out of it, so no hover state creeps into the pictures.
        if (window() is { } overlay) overlay.IsHitTestVisible = false;
        // Time for the resized window to settle and draw before the first picture.
        await Task.Delay(3000);

        foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            // Applies to the whole app, so every picture in this pass is in this theme.
            Application.Current!.RequestedThemeVariant = theme;
            // Gives names such as crumbs-overview-dark.png.
            var variant = theme.Key.ToString()!.ToLowerInvariant();
            string Name(string name) => Path.Combine(folder, $"crumbs-{name}-{variant}.png");

            // Shows one of the window's own panels, captures it, and puts things back as they were.
            async Task Panel(string name, Action show, Action hide)
            {
                // An unwanted panel is never shown, so the model's state is left alone.
                if (!Wanted(name)) return;
                show();
                await Task.Delay(1500);
                if (window() is { } w) ScreenCapture(w, Name(name));
                hide();
                await Task.Delay(500);
            }

            // Each page also gets its own picture scrolled to the end of its list, when there is more to see.
            // (page, density) per name: a page is shown at the density it is meant to be shown with.
            var md = Density.Detailed;
            foreach (var (name, page, density) in
                     new[]
                     {
                         ("simple", Page.Overview, Density.Simple), ("overview", Page.Overview, md), ("cleanup", Page.Cleanup, md),
                         ("space", Page.Space, md), ("apps", Page.Apps, md), ("uninstaller", Page.Uninstaller, md),
                         ("startup", Page.Startup, md), ("protection", Page.Protection, md),
                         ("health", Page.Health, md), ("history", Page.History, md)
                     })
            {
                // The page is visited if either its plain or its "-more" picture is wanted.
                if (!Wanted(name) && !Wanted(name + "-more")) continue;
                m.Density = density;
                m.Page = page;
                // Made topmost again on every page, since the capture reads whatever is on the
                // screen.
                if (window() is { } w) { w.Topmost = true; w.Activate(); }
                await Task.Delay(2500);
                if (window() is { } win)
                {
                    if (Wanted(name)) ScreenCapture(win, Name(name));
                    // A "-more" picture is only taken when the visible page scroller runs more
                    // than 80 past its viewport; shorter overflow counts as nothing more to see.
                    if (Wanted(name + "-more") && win.GetVisualDescendants().OfType<ScrollViewer>()
                            .FirstOrDefault(v => v.Classes.Contains("page") && v.IsEffectivelyVisible) is { } scroll
                        && scroll.Extent.Height > scroll.Viewport.Height + 80)
                    {
                        // Extent minus Viewport is the furthest offset: an extent of 1400 in an
                        // 800 viewport scrolls to 600.
                        scroll.Offset = new(0, scroll.Extent.Height - scroll.Viewport.Height);
                        await Task.Delay(800);
                        ScreenCapture(win, Name(name + "-more"));
                        // Back to the top, so the next page and theme start unscrolled.
                        scroll.Offset = default;
                    }
                }
            }
            // The overview caught in the middle of a rescan, then left to finish it.
            foreach (var (name, pane) in new[] { ("simple-rescan", Density.Simple), ("overview-rescan", Density.Detailed) })
            {
                if (!Wanted(name, extra: true)) continue;
                m.Density = pane;
                m.Page = Page.Overview;
                await Task.Delay(2500);
                // Captured 700 ms into the rescan to catch it midway, then allowed to finish so
                // later shots show no scan running.
                m.ScanAgain();
                await Task.Delay(700);
                if (window() is { } w) ScreenCapture(w, Name(name));
                await WaitForScan(m);
                await Task.Delay(1500);
            }
            // The score's arc and the card around it, brought into view.
            if (Wanted("overview-gauge", extra: true) && window() is { } gw)
            {
                m.Density = Density.Detailed;
                m.Page = Page.Overview;
                await Task.Delay(2500);
                var score = gw.GetVisualDescendants().OfType<ArcGauge>()
                    .FirstOrDefault(g => g.IsEffectivelyVisible);
                // If no card is found the picture is still taken, just without scrolling to it.
                var card = score?.GetVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("Card"));
                if (card is not null) card.BringIntoView();
                await Task.Delay(800);
                ScreenCapture(gw, Name("overview-gauge"));
                // Back to the top, so a later shot that expects the top is not surprised.
                if (card?.FindAncestorOfType<ScrollViewer>() is { } gs) gs.Offset = default;
            }
            // An opened folder with hover forced on: a scanned row, a crumb and the folder button.
            // Pointer state is set directly, since no real pointer arrives over the window here.
            if (Wanted("space-hover", extra: true) && window() is { } sw)
            {
                m.Density = Density.Detailed;
                m.Page = Page.Space;
                await Task.Delay(1500);
                // Runs Open on the first openable row twice, 600 ms apart; if the rows have
                // changed after the first, the second picks from the new list.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    m.SpaceRows.FirstOrDefault(r => r.CanOpen)?.Open.Execute(null);
                    await Task.Delay(600);
                }
                var highlighted = new List<Control>();
                if (sw.GetVisualDescendants().OfType<Border>()
                        .FirstOrDefault(b => b.Classes.Contains("spaceRow") && b.IsEffectivelyVisible) is { } sr) highlighted.Add(sr);
                if (sw.GetVisualDescendants().OfType<Button>()
                        .Where(b => b.Classes.Contains("crumb") && b.IsEffectivelyVisible).Skip(1).FirstOrDefault() is { } cr)
                    highlighted.Add(cr);
                // Matched by its exact label, so a change in that text quietly leaves the button
                // unhighlighted.
                if (sw.GetVisualDescendants().OfType<Button>()
                        .FirstOrDefault(b => b.Content is string text && text == "Choose folder…" && b.IsEffectivelyVisible) is { } choose)
                    highlighted.Add(choose);
                // Setting the pseudo-class turns on the hover styles directly; they are cleared
                // again after the capture so they do not carry into later shots.
                foreach (var h in highlighted) ((IPseudoClasses)h.Classes).Set(":pointerover", true);
                await Task.Delay(500);
                ScreenCapture(sw, Name("space-hover"));
                foreach (var h in highlighted) ((IPseudoClasses)h.Classes).Set(":pointerover", false);
                m.SpaceCrumbs.FirstOrDefault()?.Open.Execute(null); // back out to the start for whatever is asked about next
                await Task.Delay(500);
            }
            // Both states the uninstaller's controls take: leftovers-only and picked.
            foreach (var (name, picked) in new[] { ("uninstaller-leftovers", false), ("uninstaller-picked", true) })
            {
                // Only the picked state is an extra: with no list given, "uninstaller-leftovers"
                // is taken and "uninstaller-picked" is not.
                if (!Wanted(name, extra: picked)) continue;
                if (window() is not { } uw) continue;
                m.Density = Density.Detailed;
                m.Page = Page.Uninstaller;
                if (name == "uninstaller-leftovers") m.UninstallerFilter = UninstallerFilter.Leftovers;
                else foreach (var r in m.InstalledRows.Where(r => r.CanPick).Take(2)) r.IsChecked = true;
                await Task.Delay(2000);
                ScreenCapture(uw, Name(name));
                // Both the filter and the picks are reset, whichever of them was set, so the next
                // shot starts from the full, unpicked list.
                m.UninstallerFilter = UninstallerFilter.All;
                m.ClearPickedCommand.Execute(null);
                await Task.Delay(500);
            }
            // The panels below are all captured over the detailed overview.
            m.Density = Density.Detailed;
            m.Page = Page.Overview;

            // The panels, each captured where it was opened.
            await Panel("settings", () => m.ShowSettings = true, () => m.ShowSettings = false);
            await Panel("inspector", () => m.Inspector = InspectorKind.Score,
                () => m.Inspector = InspectorKind.None);
            await Panel("unlock", () => m.ShowUnlock = true, () => m.ShowUnlock = false);
            await Panel("setup", () => m.ShowSetup = true, () => m.ShowSetup = false);

            // The result of a clean, with something for it to show.
            await Panel("result", () => m.PreviewResult(new CleanReport
                {
                    Freed = 5_609_881_600, ItemCount = 12, ClosedApps = ["Google Chrome"]
                }), m.DismissCleanResult);

            // A pop-up, captured as a layered window.
            if (Wanted("popup"))
            {
                // The dismiss callback does nothing; the pop-up is dismissed directly after
                // capture.
                var popup = new AlertPopup(SampleAlerts[0], _ => { })
                    { IsHitTestVisible = false };
                popup.Present();
                await Task.Delay(1500); // first frame may come back uncomposed, like the other captures here
                ScreenCapture(popup, Name("popup"), layered: true);
                popup.Dismiss();

                // Only added when nothing was kept already, so the same alert does not show twice.
                if (!m.HasRecentAlerts) m.AddRecent(SampleAlerts[0]);
                await Task.Delay(500);
            }

            // The tray panel too, on its own: it is a window of its own.
            if (Wanted("tray"))
            {
                // Bound to the same model, so the tray panel shows the same figures as the window.
                var panel = new TrayPanel { DataContext = m, IsHitTestVisible = false };
                panel.Show();
                await Task.Delay(1500);
                ScreenCapture(panel, Name("tray"));
                panel.Close();
            }
        }
        ((App)Application.Current!).Quit();
    }

    /// <summary>Whether a picture was asked for.</summary>
    /// <remarks>
    /// Unset means every picture that is not an extra; otherwise only the names listed are taken.
    /// </remarks>
    internal static bool Wanted(string name, bool extra = false) =>
        Options.SnapshotOnly is null ? !extra : Options.SnapshotOnly.Contains(name);

    /// <summary>The middle value of the list, the upper one of the two when the count is even.</summary>
    internal static double Median(List<double> xs) => xs.Order().ElementAt(xs.Count / 2);

    /// <summary>
    /// Copies the window as the screen presents it, rather than re-drawing it.
    /// </summary>
    private static void ScreenCapture(Window w, string path, bool layered = false)
    {
        // Off Windows there is no GDI screen to copy from: the window draws itself instead.
        if (!OperatingSystem.IsWindows()) { Save(w, path); return; }
        // A window without a platform handle yet gets no picture; the early returns come before
        // any handle is taken.
        if (w.TryGetPlatformHandle()?.Handle is not { } hwnd) return;
        // DWMWA_EXTENDED_FRAME_BOUNDS, falling back to the window rectangle.
        if (DwmGetWindowAttribute(hwnd, 9, out var whole, Marshal.SizeOf<RECT>()) != 0
            && !GetWindowRect(hwnd, out whole)) return;
        var width = whole.Right - whole.Left;
        var height = whole.Bottom - whole.Top;
        var desk = GetDC(0);
        var mem = CreateCompatibleDC(desk);
        var board = CreateCompatibleBitmap(desk, width, height);
        var old = SelectObject(mem, board);
        // The window's footprint on the screen; CAPTUREBLT as well for layered windows.
        BitBlt(mem, 0, 0, width, height, desk, whole.Left, whole.Top, 0x00CC0020 | (layered ? 0x40000000u : 0));
        // The bitmap is selected back out before GetDIBits, since that call requires the bitmap
        // not to be selected into a device context.
        SelectObject(mem, old);
        // A negative biHeight asks for top-down rows, so row 0 is the window's top, as the
        // WriteableBitmap expects; 40 is the size of this header, and biCompression 0 means
        // uncompressed.
        var info = new BITMAPINFOHEADER { biSize = 40, biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
        // Four bytes per pixel; a 1240 by 880 picture takes 4,364,800 bytes.
        var pixels = new byte[width * height * 4];
        GetDIBits(mem, board, 0, (uint)height, pixels, ref info, 0);
        // Every fourth byte, from index 3, is a pixel's alpha; it is set to 255 to match
        // AlphaFormat.Opaque below, whatever GDI left there.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var buffer = bitmap.Lock())
            Marshal.Copy(pixels, 0, buffer.Address, pixels.Length);
        bitmap.Save(path);
        // Released in reverse order: the memory bitmap and device context deleted, the screen's
        // device context released.
        DeleteObject(board);
        DeleteDC(mem);
        ReleaseDC(0, desk);
    }

    // Rendered at twice the content's layout size, at 192 DPI.
    public static void Save(Window w, string path)
    {
        // Twice the layout size at 192 DPI makes one layout unit two pixels: 1240 by 880 content
        // gives 2480 by 1760; fractions are cut off.
        var content = (Visual)w.Content!;
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)(content.Bounds.Width * 2), (int)(content.Bounds.Height * 2)),
            new Vector(192, 192));
        bitmap.Render(w);
        bitmap.Save(path);
    }

    private static async Task Perf(AppModel m)
    {
        var me = Process.GetCurrentProcess();
        // Processor seconds this process spends per minute, measured over one minute.
        async Task<double> Idle()
        {
            // Process keeps its figures until Refresh, so each read is preceded by one.
            me.Refresh();
            var c0 = me.TotalProcessorTime;
            var t0 = Stopwatch.StartNew();
            await Task.Delay(60_000);
            me.Refresh();
            // Divided by the measured time rather than by 60, so a delay that overran still gives
            // a per-minute figure: 0.3 s over 60.5 s gives about 0.30.
            return (me.TotalProcessorTime - c0).TotalSeconds * 60 / t0.Elapsed.TotalSeconds;
        }

        Console.WriteLine($"Window backdrop: {(Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault()?.ActualTransparencyLevel}");

        var frames0 = Ticker.Frames;
        var scanClock = Stopwatch.StartNew();
        await WaitForScan(m);
        Console.WriteLine($"First scan: score in {(DateTime.Now - me.StartTime).TotalSeconds:0.0} s; " +
                          $"{m.LastScanCost.cpu.TotalSeconds:0.0} s processor in-app " +
                          $"plus {HelperTools.Cpu.TotalSeconds:0.0} s in helper tools (winget)");
        // Frames over seconds: 1800 frames in 30 s is 60 fps; the divisor is kept above zero.
        Animation(frames0, scanClock.Elapsed.TotalSeconds);

        while (m.HealthBusy) await Task.Delay(500);
        await Task.Delay(3000);
        for (var round = 1; round <= 5; round++)
        {
            frames0 = Ticker.Frames;
            // Reset each round, so the late count and the longest gap describe this scan alone.
            Ticker.Late = 0;
            Ticker.LongestGapMs = 0;
            scanClock.Restart();
            m.Scan();
            // The 300 ms pause gives the scan time to set Scanning; without it WaitForScan could
            // still see the previous scan's finished state and return at once.
            await Task.Delay(300);
            await WaitForScan(m);
            var sec = scanClock.Elapsed.TotalSeconds;
            // Read after a forced collection, so the managed figure is what is actually held.
            GC.Collect();
            me.Refresh();
            Console.Write(
                $"Scan {round}: {me.PrivateMemorySize64 / 1048576.0:0} MB private, {me.HandleCount} handles, " +
                $"{GC.GetTotalMemory(false) / 1048576.0:0.0} MB managed; ");
            Animation(frames0, sec);
            await Task.Delay(1000);
        }

        await Task.Delay(17_000);
        // Wait out the watcher's first round, so it is not part of the idle reading.
        while (Watcher.Rounds == 0) await Task.Delay(500);
        await Task.Delay(3000);
        // Baselines taken just before the idle minute, so the differences printed below cover that
        // minute only.
        var t0 = CalmRenderTimer.Ticks;
        var w0 = CalmRenderTimer.Wakes;
        var f0 = Ticker.Frames;
        var p0 = Ticker.Polls;
        var held = await Idle();
        Console.WriteLine($"  per minute: {CalmRenderTimer.Ticks - t0} render ticks, "
                          + $"{CalmRenderTimer.Wakes - w0} wakes, "
                          + $"{Ticker.Polls - p0} ticker polls, {Ticker.Frames - f0} animated frames");
        // As a share of one processor's minute: 0.30 s per minute prints as 0.50%.
        Console.WriteLine($"Idle with the window open ({m.Density} overview): {held:0.00} s per minute, {held / 60 * 100:0.00}%");

        // The other density, on the same build in the same sitting.
        var chosen = m.Density;
        m.Density = chosen == Density.Simple ? Density.Detailed : Density.Simple;
        await Task.Delay(3_000);
        var other = await Idle();
        Console.WriteLine($"Idle with the window open ({m.Density} overview): {other:0.00} s per minute, {other / 60 * 100:0.00}%");
        m.Density = chosen;

        Console.WriteLine($"Watcher: {Watcher.TenMinuteMs:0} ms every ten minutes, {Watcher.MinuteMs:0} ms each minute (time taken, at low priority)");

        me.Refresh();
        // Kept from before the space scan, for the comparison in the last memory line.
        var openMemory = (me.WorkingSet64, me.PrivateMemorySize64);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var spaceClock = Stopwatch.StartNew();
        await m.ScanSpace(home, true);
        me.Refresh();
        Console.WriteLine($"Space scan of {home}: {spaceClock.Elapsed.TotalSeconds:0.0} s, " +
                          $"{me.PrivateMemorySize64 / 1048576.0:0} MB private with its tree held");

        // From here on only the notification area is left.
        ((App)Application.Current!).CloseWindow();
        await Task.Delay(15_000);

        var popupClock = Stopwatch.StartNew();
        Popups.Show(SampleAlerts[0] with { Raised = DateTime.Now });
        while (!Popups.Showing && popupClock.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(100);
        var popped = Popups.Showing;
        // Long enough for the pop-up to have gone by itself before the idle minute below.
        while (Popups.Showing && popupClock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(250);
        // Showing is read once, after the 5 s wait; false means the pop-up never came up, and
        // QuietTimes.Reason() may say why.
        Console.WriteLine(popped
            ? $"Pop-up: shown and gone by itself after {popupClock.Elapsed.TotalSeconds:0.0} s"
            : "Pop-up: held back (" + (QuietTimes.Reason() ?? "not shown") + ")");

        await Task.Delay(5_000);
        // Only the render counters are re-based here, so the line after this minute reports ticks
        // and wakes alone.
        t0 = CalmRenderTimer.Ticks;
        w0 = CalmRenderTimer.Wakes;
        var after = await Idle();
        Console.WriteLine($"  per minute: {CalmRenderTimer.Ticks - t0} render ticks, {CalmRenderTimer.Wakes - w0} wakes");
        Console.WriteLine($"Notification area only (after the pop-up): {after:0.00} s per minute, {after / 60 * 100:0.00}%");

        me.Refresh();
        Console.WriteLine($"Memory: {me.PrivateMemorySize64 / 1048576.0:0} MB private ({me.WorkingSet64 / 1048576.0:0} MB working set); " +
            $"with the window open {openMemory.PrivateMemorySize64 / 1048576.0:0} MB ({openMemory.WorkingSet64 / 1048576.0:0} MB)");
        ((App)Application.Current!).Quit();
    }

    /// <summary>Reports how many frames the scan animation produced, and how evenly.</summary>
    private static void Animation(long framesBefore, double seconds) =>
        Console.WriteLine($"scan animation {(Ticker.Frames - framesBefore) / Math.Max(seconds, .001):0} fps " +
                          $"(screen refreshes every {CalmRenderTimer.FrameMs:0.0} ms, timed by {CalmRenderTimer.Pacing}), {Ticker.Late} late frames, longest gap {Ticker.LongestGapMs:0} ms");

    // Copies the window through PrintWindow rather than off the screen.
    private static void Capture(Window w, string path)
    {
        // The same steps as ScreenCapture, but PrintWindow has the window draw itself into the
        // memory device context, so windows covering it do not appear.
        if (w.TryGetPlatformHandle()?.Handle is not { } hwnd) return;
        if (!GetWindowRect(hwnd, out var r)) return;
        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        var desk = GetDC(0);
        var mem = CreateCompatibleDC(desk);
        var board = CreateCompatibleBitmap(desk, width, height);
        var old = SelectObject(mem, board);
        PrintWindow(hwnd, mem, 2); // PW_RENDERFULLCONTENT
        SelectObject(mem, old);
        var info = new BITMAPINFOHEADER { biSize = 40, biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
        var pixels = new byte[width * height * 4];
        GetDIBits(mem, board, 0, (uint)height, pixels, ref info, 0);
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var buffer = bitmap.Lock())
            // Row by row, since the buffer's stride may be wider than width * 4.
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
        bitmap.Save(path);
        DeleteObject(board);
        DeleteDC(mem);
        ReleaseDC(0, desk);
    }

    /// <summary>Times switching to every page, then a second scan and the memory it leaves.</summary>
    private static async Task Bench(AppModel m)
    {
        await WaitForScan(m);
        Console.WriteLine($"score ready {(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds:0.0} s after launch; " +
                          $"first scan took {m.LastScanCost.work.TotalSeconds:0.0} s and {m.LastScanCost.cpu.TotalSeconds:0.00} s of processor time");
        m.Density = Density.Detailed; // Simple does not offer every page
        await Task.Delay(3000);

        var held = new List<double>();
        var cpu = new List<double>();
        var me = Process.GetCurrentProcess();
        // The first round is left out of the figures: the first trip to a page builds what later ones reuse.
        for (var round = 0; round < 4; round++)
        {
            foreach (var page in Pages.All)
            {
                me.Refresh();
                var c0 = me.TotalProcessorTime;
                var sw = Stopwatch.StartNew();
                m.Page = page;
                // Waits until the dispatcher has come around, so the switch has been applied.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                var ms = sw.Elapsed.TotalMilliseconds;
                // Processor time keeps counting for 400 ms after the switch is applied, so work
                // that settles later lands in cms but not in ms.
                await Task.Delay(400);
                me.Refresh();
                var cms = (me.TotalProcessorTime - c0).TotalMilliseconds;
                if (round > 0) { held.Add(ms); cpu.Add(cms); }
                Console.WriteLine($"round {round}  {page,-8} held {ms,6:0.0} ms  cpu {cms,6:0.0} ms");
            }
        }
        // Median and maximum both throw on an empty list; they take only rounds 1 to 3.
        Console.WriteLine($"MEDIAN held {Median(held):0.0} ms (max {held.Max():0.0})  cpu {Median(cpu):0.0} ms per switch");

        m.Scan();
        await WaitForScan(m);
        Console.WriteLine($"second scan took {m.LastScanCost.work.TotalSeconds:0.0} s and {m.LastScanCost.cpu.TotalSeconds:0.00} s of processor time");
        me.Refresh();
        Console.WriteLine($"working set {me.WorkingSet64 / 1048576.0:0} MB, private {me.PrivateMemorySize64 / 1048576.0:0} MB, " +
                          $"managed heap {GC.GetTotalMemory(false) / 1048576.0:0} MB ({GC.GetGCMemoryInfo().TotalCommittedBytes / 1048576.0:0} MB committed)");

        // The second collection frees what was kept alive only until its finalizer had run.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        await Task.Delay(1000);
        me.Refresh();
        Console.WriteLine($"after a full collection: working set {me.WorkingSet64 / 1048576.0:0} MB, private {me.PrivateMemorySize64 / 1048576.0:0} MB, " +
                          $"managed heap {GC.GetTotalMemory(false) / 1048576.0:0} MB ({GC.GetGCMemoryInfo().TotalCommittedBytes / 1048576.0:0} MB committed)");

        ((App)Application.Current!).Quit();
    }

    /// <summary>
    /// Field order and sizes must match the Win32 header, 40 bytes in all, which biSize repeats.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biX;
        public int biY;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Four ints in Win32 order; Right and Bottom lie just past the window, so Right minus Left is
    /// the width.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
