/*
 * Runs self-test checks on the real system and gathers what they share. It provides a folder walk
 * that counts large and old files, a copy that reads files other programs hold open, and a way to
 * start a windowed program and wait for its window. It also builds a small SQLite history database
 * through native calls and uses Win32 calls to read pixels back from the screen. Anything the
 * checks start is recorded in `made` with an undo action. Pop-up checks run through OnUi, which
 * starts one STA Avalonia thread on first use and posts each check to its dispatcher with a
 * 90-second limit. Failing checks throw Failed, and checks that can't run here throw NotTried.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaColor = Avalonia.Media.Color;

using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.Views;

namespace Crumbs;

/// <summary>
/// What `crumbs --self-test` runs on the machine it's on: small checks of the pieces that
/// act on the system outside Crumbs' own window (killing a group of processes, asking one to
/// close, copying a file another program has open) on processes that are only ever the helper
/// this test runs. The read sides aren't poked directly: the search, the duplicate finder
/// and the large-and-old find walk folders they can't choose, so what's checked is that
/// walking folders doesn't stop (the first search over this computer finds the things that
/// are always on it, like Windows' own files, and fails if it can't look at any of them)
/// and that the errors, stopping, and small ones aren't answered.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// The first 8 hex digits of a new GUID, so that each run's temp folder and home folder get
    /// names no other run has used.
    /// </summary>
    private static readonly string Id = Guid.NewGuid().ToString("N")[..8];
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "crumbs-selftest-" + Id);
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string HomeTest = Path.Combine(Home, "CrumbsSelfTest-" + Id);
    /// <summary>
    /// One entry per thing a check creates, each pairing a label with the action that removes it;
    /// StartWindowed adds a kill action for each program it launches.
    /// </summary>
    private static readonly List<(string Label, Action Undo)> made = [];
    /// <summary>
    /// Passed to the UI thread's MainLoop; cancelling it ends that loop.
    /// </summary>
    private static readonly CancellationTokenSource uiStop = new();

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion, so deep trees can't
    /// overflow the call stack, and returns the counts (big, old, files).
    /// </summary>
    private static (int, int, long) LargeAndOld(string root, string skip)
    {
        // These are the attribute bits for files whose data is fetched when opened or read.
        // Together with System and Offline, they keep such files out of every count.
        const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
        const FileAttributes Skipped = FileAttributes.System | FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

        var big = 0;
        var old = 0;
        long files = 0;
        var cutoff = DateTime.UtcNow - LargeOldFiles.OldAge;
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            List<FileSystemInfo> entries;
            try
            {
                // ToList runs the whole enumeration inside the try, so an error partway through
                // one folder is caught here instead of in the foreach below.
                entries = dir.EnumerateFileSystemInfos().ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is skipped, and the walk carries on with the rest
                // of the stack.
                continue;
            }
            foreach (var entry in entries)
            {
                // Links that have a target are neither followed nor counted, which keeps the walk
                // from looping or leaving the tree. Reparse points without a link target are still
                // handled like ordinary entries.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 && entry.LinkTarget != null)
                    continue;
                if (entry is DirectoryInfo sub)
                {
                    // The skip path is compared as a whole, ignoring case, so only an exact
                    // full-path match drops that folder and everything under it; a trailing
                    // separator would stop the match.
                    if (!sub.FullName.Equals(skip, StringComparison.OrdinalIgnoreCase))
                        pending.Push(sub);
                }
                else if (entry is FileInfo file && (file.Attributes & Skipped) == 0)
                {
                    files++;
                    // A file is big when it is over 104,857,600 bytes. It is old when it is at
                    // least 1 MiB and was both created and last written before the cutoff. A 2 MiB
                    // file created long ago but written yesterday is not old. One file can count
                    // as both big and old.
                    if (file.Length > 100L * 1024 * 1024)
                        big++;
                    if (file.Length >= 1024L * 1024 && file.CreationTimeUtc < cutoff && file.LastWriteTimeUtc < cutoff)
                        old++;
                }
            }
        }
        return (big, old, files);
    }

    /// <summary>
    /// The source is opened sharing read, write and delete, so a file another process holds open
    /// for writing can still be read. CreateNew throws if the target already exists, so nothing is
    /// overwritten.
    /// </summary>
    private static void CopyShared(string from, string to)
    {
        using var source = new FileStream(from, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var target = new FileStream(to, FileMode.CreateNew, FileAccess.Write);
        source.CopyTo(target);
    }

    /// <summary>
    /// Wraps a single process as a group containing only its pid, marked as having a window.
    /// </summary>
    private static ProcessGroup Group(Process p) =>
        new() { Name = p.ProcessName, Pids = [p.Id], HasWindow = true };

    /// <summary>
    /// UseShellExecute lets the path be resolved the way the shell would. The kill undo is
    /// registered before waiting, so a program that never shows a window is still cleaned up.
    /// </summary>
    private static async Task<Process> StartWindowed(string exe)
    {
        var p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })
            ?? throw new Failed(Path.GetFileName(exe) + " didn't start");
        made.Add((Path.GetFileName(exe) + " test window", () =>
        {
            if (!p.HasExited)
                p.Kill();
        }));
        await WaitForWindow(p);
        return p;
    }

    private static async Task WaitForWindow(Process p)
    {
        // Tries 40 times, 250 ms apart, for about 10 s in all. Refresh drops the cached process
        // data so that MainWindowHandle is read again on each try.
        for (var i = 0; i < 40; i++)
        {
            p.Refresh();
            if (p.HasExited)
                throw new Failed(p.ProcessName + " exited on its own");
            if (p.MainWindowHandle != 0)
                return;
            await Task.Delay(250);
        }
        throw new Failed(p.ProcessName + " never showed a window");
    }

    /// <summary>
    /// Creates a SQLite file with four tables. It has two origins; a.test has two places, both
    /// bookmarked with foreign_count 1, and b.test has three unbookmarked places. Place 5's single
    /// visit has visit_type 7, and every other visit has type 1.
    /// </summary>
    private static void MakeDatabase(string path)
    {
        // 0x2 and 0x4 are SQLite's open flags for read-write and create.
        const int ReadWriteCreate = 0x2 | 0x4;

        void Ok(int rc)
        {
            if (rc != 0)
                throw new Failed($"couldn't make the test database (SQLite {rc})");
        }

        // The native API takes a null-terminated UTF-8 path. The handle is closed in the finally
        // block even when a statement fails.
        Ok(sqlite3_open_v2(Encoding.UTF8.GetBytes(path + "\0"), out var db, ReadWriteCreate, 0));
        try
        {
            Ok(sqlite3_exec(db, Encoding.UTF8.GetBytes("""
                CREATE TABLE moz_origins (id INTEGER PRIMARY KEY, prefix TEXT, host TEXT);
                CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT, visit_count INTEGER, last_visit_date INTEGER, foreign_count INTEGER DEFAULT 0 NOT NULL, origin_id INTEGER);
                CREATE TABLE moz_historyvisits (id INTEGER PRIMARY KEY, place_id INTEGER, visit_type INTEGER);
                CREATE TABLE moz_bookmarks (id INTEGER PRIMARY KEY, fk INTEGER);
                INSERT INTO moz_origins VALUES (1, 'https://', 'a.test'), (2, 'https://', 'b.test');
                INSERT INTO moz_places VALUES (1, 'https://a.test/', 2, 1, 1, 1), (2, 'https://a.test/x', 1, 2, 1, 1), (3, 'https://b.test/', 1, 3, 0, 2),
                                              (4, 'https://b.test/y', 1, 4, 0, 2), (5, 'https://b.test/z', 1, 5, 0, 2);
                INSERT INTO moz_bookmarks VALUES (1, 1), (2, 2);
                INSERT INTO moz_historyvisits VALUES (1, 1, 1), (2, 2, 1), (3, 3, 1), (4, 4, 1), (5, 5, 7);
                """ + "\0"), 0, 0, 0));
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    /// <summary>
    /// Runs body on the shared Avalonia UI thread and returns its text, or rethrows its exception.
    /// </summary>
    private static async Task<string> OnUi(Func<Task<string>> body)
    {
        // uiReady is set before the thread starts, so later calls await the same setup instead of
        // starting a second thread.
        if (uiReady == null)
        {
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            uiReady = ready.Task;
            var thread = new Thread(() =>
            {
                try
                {
                    // Avalonia is initialised without an application lifetime, and the dispatcher
                    // loop then runs on this thread until uiStop is cancelled. IsBackground means
                    // the thread doesn't keep the process alive.
                    Program.BuildAvaloniaApp().SetupWithoutStarting();
                    AvaloniaSynchronizationContext.InstallIfNeeded();
                    ready.TrySetResult();
                    Dispatcher.UIThread.MainLoop(uiStop.Token);
                }
                catch (Exception e)
                {
                    // A setup failure reaches every caller through uiReady.
                    ready.TrySetException(e);
                }
            })
            { IsBackground = true, Name = "Pop-up test" };
            // Windows requires a single-threaded apartment for a thread that owns windows.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        await uiReady;

        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The body runs on the UI thread, and its result or exception is handed back through the
        // completion source.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                result.TrySetResult(await body());
            }
            catch (Exception e)
            {
                result.TrySetException(e);
            }
        });
        // After the 90 s timeout, the body may still be running on the UI thread; only the wait
        // here is abandoned.
        if (await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(90))) != result.Task)
            throw new Failed("it didn't finish within 90 s");
        return await result.Task;
    }

    /// <summary>
    /// Shows one AlertPopup in the given theme. It then checks that the pop-up keeps focus away,
    /// has no-activate, tool-window and topmost styles, and is 364 DIPs wide. It also checks the
    /// pop-up sits inside the work area, ends fully opaque, is painted from its first visible
    /// frame, has rounded corners and closes when dismissed.
    /// </summary>
    private static async Task<string> PopupOnScreen(ThemeVariant theme)
    {
        const uint LwaAlpha = 0x2;
        const int GwlExStyle = -20;
        const int WsExNoActivate = 0x08000000;
        const int WsExToolWindow = 0x80;
        const int WsExTopmost = 0x8;

        // Colors count as the same when each channel differs by at most 8, which absorbs small
        // rendering and blending differences.
        static bool Near((byte, byte, byte) a, (byte, byte, byte) b) =>
            Math.Abs(a.Item1 - b.Item1) <= 8 && Math.Abs(a.Item2 - b.Item2) <= 8 && Math.Abs(a.Item3 - b.Item3) <= 8;

        var before = GetForegroundWindow();
        var alert = new Alert(NoticeKind.WeeklySummary, "Crumbs self-test",
            "This pop-up checks that Crumbs' own alerts appear without taking the keyboard. It closes by itself.",
            DateTime.Now, null);
        var popup = new AlertPopup(alert, _ => { }) { RequestedThemeVariant = theme };
        var closed = false;
        popup.Closed += (_, _) => closed = true;
        popup.Present();

        // The corner pixel is read as the pop-up appears, while its fade may still have it
        // transparent; it serves as the "behind" color for the corner check.
        var shown = popup.TryGetPlatformHandle()?.Handle ?? 0;
        (byte, byte, byte)? behind = null;
        if (shown != 0 && GetWindowRect(shown, out var start))
            behind = OnScreen(start, 0, 0).Item1;

        var firstColors = -1;
        var watch = Stopwatch.StartNew();
        // Polls the layered alpha every 4 ms for up to 1.5 s. If the window isn't layered with
        // alpha, the loop stops at once and firstColors stays -1.
        while (watch.ElapsedMilliseconds < 1500 && shown != 0)
        {
            if (!GetLayeredWindowAttributes(shown, out _, out var alpha, out var fading) || (fading & LwaAlpha) == 0)
                break;
            if (alpha > 0)
            {
                // Captures the window on a pool thread while the UI thread awaits.
                firstColors = await Task.Run(() => Printed(shown));
                break;
            }
            await Task.Delay(4);
        }

        // Two seconds is enough for the fade-in to finish before the steady-state checks run.
        await Task.Delay(2000);
        var hwnd = popup.TryGetPlatformHandle()?.Handle ?? 0;
        Ensure(hwnd != 0 && popup.IsVisible && IsWindowVisible(hwnd), "the pop-up didn't open");
        var after = GetForegroundWindow();
        Ensure(after != hwnd, "the pop-up took focus");
        var style = GetWindowLong(hwnd, GwlExStyle);
        Ensure((style & WsExNoActivate) != 0 && (style & WsExToolWindow) != 0 && (style & WsExTopmost) != 0,
            $"its window styles (0x{style:X}) don't keep it from being activated, out of the taskbar and on top");
        Ensure(GetWindowRect(hwnd, out var r), "its place on screen couldn't be read");
        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        var scale = popup.RenderScaling;
        // The expected width is 364 DIPs times the scale, within 2 px; at 150% that is 546 px.
        Ensure(Math.Abs(width - 364 * scale) <= 2, $"it's {width} px wide; a Windows notification is {364 * scale:0} px at this scale");
        var work = popup.Screens.Primary?.WorkingArea;
        // An unknown work area counts as outside.
        var inside = work is { } bounds && r.Left >= bounds.X && r.Top >= bounds.Y && r.Right <= bounds.Right && r.Bottom <= bounds.Bottom;
        Ensure(inside, $"it's at {r.Left},{r.Top} to {r.Right},{r.Bottom}, outside the screen's work area");
        // This is not null, because the inside check above already required a primary screen.
        var area = popup.Screens.Primary!.WorkingArea;
        if (GetLayeredWindowAttributes(hwnd, out _, out var opacity, out var layered) && (layered & LwaAlpha) != 0)
            Ensure(opacity == 255, $"it stopped fading in at {opacity * 100 / 255}% opacity");

        AvaloniaColor? background = (popup.Background as ISolidColorBrush)?.Color;
        // Samples the middle of the top edge, 3 px down, so the card's fill is read rather than
        // its rounded corner.
        var (top, colors) = OnScreen(r, width / 2, 3);
        // When the background isn't a solid brush there is no color to compare, and the check
        // passes.
        var drawn = background is not { } fill || Near((fill.R, fill.G, fill.B), top);
        Ensure(drawn, $"its background on screen is #{top.Item1:X2}{top.Item2:X2}{top.Item3:X2}, not the theme's {background}: it isn't being drawn");
        Ensure(colors >= 3, $"it looks blank on screen ({colors} colors)");
        Ensure(firstColors >= 3 || firstColors == -1, $"the first frame it showed was blank ({firstColors} colors)");

        // Only a corner that matches the card and not what was behind counts as square. When both
        // match or neither matches, the corners can't be told apart.
        var corner = OnScreen(r, 0, 0).Item1;
        var cardAtCorner = background is { } cardFill && Near((cardFill.R, cardFill.G, cardFill.B), corner);
        var behindAtCorner = behind is { } under && Near(under, corner);
        string corners;
        if (behindAtCorner && !cardAtCorner)
            corners = "rounded corners (what's behind shows at the corner)";
        else if (cardAtCorner && !behindAtCorner)
            throw new Failed("its corners are square");
        else
            corners = "corners not told apart (what's behind is the card's color)";

        popup.Dismiss();
        // Waits up to 2 s, in 100 ms steps, for Closed. IsWindow then confirms the native window
        // is gone too.
        for (var i = 0; i < 20 && !closed; i++)
            await Task.Delay(100);
        Ensure(closed && !IsWindow(hwnd), "it didn't close");

        return $"opened {width}x{height} px (364 wide at {scale * 100:0}%), {area.Right - r.Right} px from the work area's right edge and {area.Bottom - r.Bottom} px from its bottom, {popup.ActualThemeVariant} theme; drawn ({colors} colors on screen); {corners}; "
            + (firstColors >= 0 ? $"its first visible frame already held the card ({firstColors} colors), no blank flash; " : "shown without a fade; ")
            + "focus stayed "
            + (after == before ? "with the window that had it" : "off the pop-up (another window took it during the test)")
            + "; out of the taskbar, on top, never activated; faded out and closed after 2 s";
    }

    /// <summary>
    /// Covers the screen with a black, borderless, topmost full-screen window and confirms
    /// QuietTimes.Reason reports it; otherwise the check throws NotTried. It then shows an alert,
    /// confirms it stays hidden, closes the window and waits up to 75 s for the alert to appear.
    /// </summary>
    private static async Task<string> PopupWaitsForFullScreen()
    {
        var screen = new Window
        {
            Title = "Crumbs self-test: full screen",
            SystemDecorations = WindowDecorations.None,
            WindowState = WindowState.FullScreen,
            Background = Brushes.Black,
            Topmost = true,
        };
        screen.Show();
        screen.Activate();
        await Task.Delay(1500);

        var reason = QuietTimes.Reason();
        if (reason == null)
        {
            screen.Close();
            throw new NotTried("Windows didn't count the test's full-screen window as a full-screen app (it may not have got the foreground)");
        }

        Popups.Show(new Alert(NoticeKind.WeeklySummary, "Crumbs self-test: waited",
            "This alert waited for the full-screen window to close.", DateTime.Now, null));
        await Task.Delay(2500);
        // This is read before closing the window, because closing it ends the quiet time.
        var heldBack = Popups.Current == null;
        screen.Close();
        Ensure(heldBack, "a pop-up showed while " + reason);

        var clock = Stopwatch.StartNew();
        while (Popups.Current == null && clock.Elapsed < TimeSpan.FromSeconds(75))
            await Task.Delay(500);
        var popup = Popups.Current ?? throw new Failed("it never showed after the full-screen window closed");
        var waited = clock.Elapsed;
        popup.Dismiss();
        return $"held back while {reason}; shown {waited.TotalSeconds:0} s after it closed (Crumbs looks again once a minute)";
    }

    /// <summary>
    /// Matches only buttons whose Content is exactly this string.
    /// </summary>
    private static Button Button(AlertPopup card, string text) =>
        card.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == text)
        ?? throw new Failed("no \"" + text + "\" button on the card");

    /// <summary>
    /// Posts move, down and up messages straight to the card's window, so the real cursor never
    /// moves. The point is the target's horizontal centre, at fraction `down` of its height,
    /// converted to physical pixels. For example, a 80x30 button at (200,100) on a card at scale
    /// 1.25 gives (300,144).
    /// </summary>
    private static void Click(AlertPopup card, Visual target, double down = 0.5)
    {
        const uint WmMouseMove = 0x0200;
        const uint WmLButtonDown = 0x0201;
        const uint WmLButtonUp = 0x0202;
        const nint MkLButton = 0x1;

        var hwnd = card.TryGetPlatformHandle()!.Handle;
        // If the point can't be translated, it falls back to the card's origin.
        var at = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height * down), card) ?? default;
        var position = MakeLong((int)Math.Round(at.X * card.RenderScaling), (int)Math.Round(at.Y * card.RenderScaling));
        PostMessage(hwnd, WmMouseMove, 0, position);
        PostMessage(hwnd, WmLButtonDown, MkLButton, position);
        PostMessage(hwnd, WmLButtonUp, 0, position);
    }

    /// <summary>
    /// Raises a pointer event on the card with a fresh mouse pointer at (40,40), without any input
    /// from the operating system.
    /// </summary>
    private static void Hover(AlertPopup card, RoutedEvent<PointerEventArgs> e)
    {
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        card.Card.RaiseEvent(new PointerEventArgs(e, card.Card, pointer, card, new Point(40, 40), 0,
            new PointerPointProperties(), KeyModifiers.None));
    }

    /// <summary>
    /// Packs x into the low 16 bits and y into the high 16 bits. The mask keeps a negative x from
    /// spilling into y. For example, (300,144) gives 0x90012C.
    /// </summary>
    private static nint MakeLong(int low, int high) => high << 16 | low & 0xFFFF;

    /// <summary>
    /// Counts the visible top-level windows that belong to this process.
    /// </summary>
    private static int OurVisibleWindows()
    {
        var count = 0;
        var me = Environment.ProcessId;
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (pid == me && IsWindowVisible(h))
                count++;
            return true;
        }, 0);
        return count;
    }

    /// <summary>
    /// Has the window render itself, including content the compositor draws, into a memory bitmap
    /// and counts its distinct RGB values. Returns -1 when the window's size can't be read or
    /// printing fails.
    /// </summary>
    private static int Printed(nint hwnd)
    {
        const uint RenderFullContent = 0x2;

        if (!GetWindowRect(hwnd, out var rect))
            return -1;
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var old = SelectObject(dc, bitmap);
            var printed = PrintWindow(hwnd, dc, RenderFullContent);
            SelectObject(dc, old);
            if (!printed)
                return -1;
            // A negative height gives top-down rows, 32 bits makes each pixel one int, and 40 is
            // the header's size in bytes.
            var header = new BITMAPINFOHEADER { biSize = 40, biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
            var bits = new int[width * height];
            GetDIBits(dc, bitmap, 0, (uint)height, bits, ref header, 0);
            // The top byte is masked off so that only RGB is counted.
            return bits.Select(c => c & 0xFFFFFF).Distinct().Count();
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Copies what is actually on screen in the rectangle, with 0x40000000 added to SRCCOPY so
    /// layered windows are included. Returns the pixel at (x,y), clamped into the rectangle, and
    /// the number of distinct colors.
    /// </summary>
    private static ((byte, byte, byte), int) OnScreen(RECT r, int x, int y)
    {
        const uint SourceCopyWithLayered = 0x00CC0020 | 0x40000000;

        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var old = SelectObject(dc, bitmap);
            BitBlt(dc, 0, 0, width, height, screen, r.Left, r.Top, SourceCopyWithLayered);
            SelectObject(dc, old);
            var header = new BITMAPINFOHEADER { biSize = 40, biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
            var bits = new int[width * height];
            GetDIBits(dc, bitmap, 0, (uint)height, bits, ref header, 0);
            var pixel = bits[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
            // Each int holds blue in its low byte, then green, then red.
            return (((byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel),
                bits.Select(c => c & 0xFFFFFF).Distinct().Count());
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// Shows a plain STATIC window and then sleeps for 2 minutes without processing its messages,
    /// so Windows sees the window as not responding. Returns 1 if the window couldn't be created
    /// and 0 otherwise.
    /// </summary>
    public static int Hang()
    {
        const uint Visible = 0x10000000;
        const uint OverlappedWindow = 0x00CF0000;

        if (CreateWindowEx(0, "STATIC", "Crumbs self-test: not responding on purpose",
                Visible | OverlappedWindow, 120, 120, 420, 160, 0, 0, 0, 0) == 0)
            return 1;
        Thread.Sleep(TimeSpan.FromMinutes(2));
        return 0;
    }

    /// <summary>
    /// Builds a 72-byte value with the count at byte 4 and a UTC FILETIME at byte 60, and every
    /// other byte zero.
    /// </summary>
    internal static byte[] UserAssistEntry(int count, DateTime when)
    {
        var entry = new byte[72];
        BitConverter.GetBytes(count).CopyTo(entry, 4);
        BitConverter.GetBytes(when.ToFileTimeUtc()).CopyTo(entry, 60);
        return entry;
    }

    /// <summary>
    /// Creates the folder under Root's "places" if needed and returns its full path. An existing
    /// folder is returned as it is.
    /// </summary>
    internal static string Place(string relative) =>
        Directory.CreateDirectory(Path.Combine(Root, "places", relative)).FullName;

    private sealed class Failed(string message) : Exception(message);

    /// <summary>
    /// A check that couldn't be tried here: not something Crumbs does wrong and not one of its
    /// own checks failing, so it stays out of the tally either way rather than reading as a pass.
    /// </summary>
    private sealed class NotTried(string message) : Exception(message);

    private sealed class HeldBack(string message) : Exception(message);
}
