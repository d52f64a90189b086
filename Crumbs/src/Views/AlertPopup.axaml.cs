/*
 * Shows one alert as a small popup beside the taskbar, then removes it after a countdown or when
 * the user acts on it. Present grabs the Win32 handle, keeps the window from taking focus, tries
 * alpha 0 to learn whether it can fade, positions the window and shows it. The Opened handler then
 * rounds the corners, waits for the first frame, fades and slides the popup in, and only then
 * starts the countdown. The countdown pauses while the pointer is over the card. Dismiss is the
 * one exit path for the timer and the buttons, and fades out first when fading works. With no
 * HWND, the Win32 calls are skipped and Avalonia's Bounds and Position are used instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Crumbs.Controls;
using Crumbs.Notify;
using WinAvaloniaProperties = Avalonia.Controls.Win32Properties;

namespace Crumbs.Views;

public partial class AlertPopup : Window
{
    /// <summary>
    /// Full visible time, counted only while the pointer is off the card.
    /// </summary>
    private static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Least time left once the pointer leaves. For example, hovering with 1s remaining resumes at
    /// 3s.
    /// </summary>
    private static readonly TimeSpan AfterPointer = TimeSpan.FromSeconds(3);

    private const double FadeInSeconds = 0.25;
    private const double FadeOutSeconds = 0.15;
    /// <summary>
    /// Both values are in DIPs and are scaled by the screen. At 1.5 scaling the gap is 18px and the
    /// slide is 21px.
    /// </summary>
    private const double SlideDip = 14;
    private const double EdgeDip = 12;

    private enum Side { Bottom, Top, Left, Right }

    private Alert alert;
    private Action<string> follow;
    private readonly DispatcherTimer hideTimer;
    private IntPtr hwnd;
    private bool fades;
    private bool layered;
    private bool alphaRefused;
    private bool closed;
    private bool leaving;
    private bool counting;
    private double alpha = 1;
    /// <summary>
    /// Share of the slide offset still to go: 1 puts the popup a full SlideDip outside its rest
    /// spot and 0 puts it at rest.
    /// </summary>
    private double away;
    private TimeSpan left = ShowFor;
    private DateTime? countingSince;
    /// <summary>
    /// Generation counter: each Animate bumps it so an older run stops touching alpha and position.
    /// </summary>
    private int animation;
    /// <summary>
    /// Computed on the first Place and reused for the popup's life.
    /// </summary>
    private Side? taskbar;

    /// <summary>
    /// Placeholder values keep the fields non-null. The event wiring here also serves the other
    /// constructor through this().
    /// </summary>
    public AlertPopup()
    {
        alert = new Alert(Core.NoticeKind.WeeklySummary, "", "", DateTime.Now, null);
        follow = _ => { };
        hideTimer = new DispatcherTimer();

        InitializeComponent();

        hideTimer.Tick += (_, _) => Dismiss();
        Card.PointerEntered += (_, _) => PauseCountdown();
        Card.PointerExited += (_, _) => ResumeCountdown();
        // Tunnelling with handledEventsToo sees presses even when a child button handles them.
        Card.AddHandler(PointerPressedEvent, CloseMenuOnPress,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        Opened += (_, _) => Appear();
        // The popup is anchored by its far edges, so any size change moves its top-left corner.
        SizeChanged += (_, _) => Place();
        Closed += (_, _) =>
        {
            // Checked by Animate, Place and the countdown so nothing touches a closed window.
            closed = true;
            hideTimer.Stop();
        };
    }

    public AlertPopup(Alert alert, Action<string> follow) : this()
    {
        this.alert = alert;
        this.follow = follow;
        Heading.Text = alert.Title;
        Message.Text = alert.Body;
    }

    public void Present()
    {
        // Zero when there is no Win32 handle; every Win32 path then falls back to Avalonia
        // properties or skips.
        hwnd = TryGetPlatformHandle() is { HandleDescriptor: "HWND" } handle ? handle.Handle : 0;
        KeepFromActivating();
        // When fading is possible the window starts invisible, and away=1 starts it a full slide
        // outward.
        fades = !Ticker.ReduceMotion && SetAlpha(0);
        away = fades ? 1 : 0;
        Place();
        CalmRenderTimer.Asleep = false;
        CalmRenderTimer.Wake(1500);
        Show();
    }

    public void Dismiss()
    {
        // Makes repeat calls no-ops, for example a timer tick after a button click.
        if (leaving || closed) return;
        leaving = true;
        hideTimer.Stop();
        MoreMenu.IsVisible = false;
        if (fades && IsVisible) FadeOutAndClose();
        else Close();
    }

    private async void Appear()
    {
        RoundCorners();
        Place();
        if (fades)
        {
            await FirstFrameDrawn();
            // The popup may have been dismissed during the wait. Returning here skips the fade-in
            // and the countdown.
            if (closed || leaving) return;
            await Animate(1, FadeInSeconds, slide: true);
        }
        StartCountdown();
    }

    private async void FadeOutAndClose()
    {
        await Animate(0, FadeOutSeconds, slide: false);
        Close();
    }

    /// <summary>
    /// Waits for the compositor to render a batch, but no longer than 400 ms. Returns at once when
    /// there is no compositor.
    /// </summary>
    private async Task FirstFrameDrawn()
    {
        if (ElementComposition.GetElementVisual(this)?.Compositor is not { } compositor) return;
        await Task.WhenAny(compositor.RequestCompositionBatchCommitAsync().Rendered,
            Task.Delay(400));
    }

    /// <summary>
    /// Eases alpha from its current value to the target over the given time, driven by animation
    /// frames. Because it starts from the live alpha, a fade-out begun during the fade-in carries
    /// on smoothly.
    /// </summary>
    private Task Animate(double to, double seconds, bool slide)
    {
        var done = new TaskCompletionSource();
        var run = ++animation;
        var fromAlpha = alpha;
        var fromAway = away;
        var start = Stopwatch.GetTimestamp();
        CalmRenderTimer.Wake((int)(seconds * 1000) + 300);

        void FinishAt(double t)
        {
            var eased = Anim.Settle.Ease(t);
            SetAlpha(fromAlpha + (to - fromAlpha) * eased);
            if (!slide) return;
            // away shrinks from its starting value toward 0, so the slide only moves the popup
            // inward toward its rest spot.
            away = fromAway * (1 - eased);
            Place();
        }

        void Finish()
        {
            // Only the current run snaps to the end state. Bumping animation makes any Step still
            // queued resolve without drawing.
            if (run == animation && !closed)
            {
                animation++;
                FinishAt(1);
            }
            done.TrySetResult();
        }

        void Step(TimeSpan _)
        {
            if (run != animation || closed)
            {
                done.TrySetResult();
                return;
            }
            var t = Stopwatch.GetElapsedTime(start).TotalSeconds / seconds;
            if (t >= 1)
            {
                Finish();
                return;
            }
            FinishAt(t);
            RequestAnimationFrame(Step);
        }

        RequestAnimationFrame(Step);
        // Backstop for when frames stop arriving: after seconds+0.5 the animation is forced to its
        // end so the awaiting code continues.
        DispatcherTimer.RunOnce(Finish, TimeSpan.FromSeconds(seconds + 0.5));
        return done.Task;
    }

    private void StartCountdown()
    {
        if (leaving || closed) return;
        counting = true;
        // If the pointer is already over the card, the countdown waits for PointerExited.
        if (!Card.IsPointerOver) ResumeCountdown();
    }

    private void PauseCountdown()
    {
        // Only time since the last resume is subtracted, and countingSince is cleared, so repeated
        // pauses subtract nothing more.
        if (countingSince is { } since) left -= DateTime.Now - since;
        countingSince = null;
        hideTimer.Stop();
    }

    private void ResumeCountdown()
    {
        if (!counting || leaving || closed) return;
        // Example: hovering after 10 of 12 seconds leaves 2s, which is raised to 3s.
        if (left < AfterPointer) left = AfterPointer;
        countingSince = DateTime.Now;
        hideTimer.Interval = left;
        hideTimer.Start();
    }

    private void OpenPage(object? sender, RoutedEventArgs e) => Act(alert.OpenLink);

    private void NotNow(object? sender, RoutedEventArgs e) => Dismiss();

    private void Mute(object? sender, RoutedEventArgs e) => Act(alert.MuteLink);

    private void OpenSettings(object? sender, RoutedEventArgs e) =>
        Act("crumbs:settings/notifications");

    private void ToggleMenu(object? sender, RoutedEventArgs e) =>
        MoreMenu.IsVisible = !MoreMenu.IsVisible;

    private void Act(string link)
    {
        // Dismissing first means the popup is already leaving when the link handler runs.
        Dismiss();
        follow(link);
    }

    private void CloseMenuOnPress(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside the menu, or on the More button (left to its own toggle), keep the menu
        // open. Any other press on the card hides it.
        if (!MoreMenu.IsVisible || e.Source is not Visual source) return;
        if (source == MoreMenu || MoreMenu.IsVisualAncestorOf(source)
            || source == More || More.IsVisualAncestorOf(source)) return;
        MoreMenu.IsVisible = false;
    }

    // Win32: the toast is a WS_EX_NOACTIVATE tool window AND refuses to be activated by a
    // click.
    private void KeepFromActivating()
    {
        // The callback reads layered whenever Avalonia rebuilds the styles, so a rebuild keeps the
        // layered bit while alpha is in use and drops it after a refusal.
        WinAvaloniaProperties.AddWindowStylesCallback(this, (style, exStyle) =>
            (style, exStyle | NoActivate | ToolWindow | (uint)(layered ? Layered : 0)));
        WinAvaloniaProperties.AddWndProcHookCallback(this, NoActivationOnClick);
        // The handle already exists at this point, so the bits are also set directly.
        if (hwnd != 0) SetWindowLong(hwnd, ExStyle, GetWindowLong(hwnd, ExStyle) | (int)(NoActivate | ToolWindow));
    }

    private static nint NoActivationOnClick(IntPtr hwnd, uint msg, IntPtr wParam,
                                            IntPtr lParam, ref bool handled)
    {
        // Only the mouse-activate message is answered, with the no-activate result, so clicks work
        // without taking focus. Every other message is left unhandled.
        if (msg != WmMouseActivate) return 0;
        handled = true;
        return MaNoActivate;
    }

    // Where alpha is impossible the toast stays fully opaque rather than creeping into
    // view. A refused SetLayeredWindowAttributes means the window still carries the bit
    // SetAlpha(0) put on it and shows as a black box until this strips it.
    private bool SetAlpha(double a)
    {
        alpha = a;
        if (hwnd == 0 || alphaRefused) return false;
        layered = true;
        var ex = GetWindowLong(hwnd, ExStyle);
        if ((ex & Layered) == 0) SetWindowLong(hwnd, ExStyle, ex | Layered);
        // Example: 0.5 becomes 127.5, which rounds to 128. Values outside 0..1 are clamped first.
        var byteAlpha = (byte)Math.Round(Math.Clamp(a, 0, 1) * 255);
        // Returns true only when the alpha was applied. Present relies on this to choose between
        // fading and showing at once.
        if (SetLayeredWindowAttributes(hwnd, 0, byteAlpha, LwaAlpha)) return true;
        layered = false;
        alphaRefused = true;
        SetWindowLong(hwnd, ExStyle, GetWindowLong(hwnd, ExStyle) & ~Layered);
        return false;
    }

    private void Place()
    {
        // The primary screen is preferred, and the window's own screen is the fallback.
        if (closed || (Screens.Primary ?? Screens.ScreenFromWindow(this)) is not { } screen) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;

        int width, height;
        // GetWindowRect gives the outer size in physical pixels. The fallback scales the DIP
        // Bounds up, rounding up.
        if (hwnd == 0 || !GetWindowRect(hwnd, out var rect))
        {
            width = (int)Math.Ceiling(Bounds.Width * scale);
            height = (int)Math.Ceiling(Bounds.Height * scale);
        }
        else
        {
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
        }

        var edge = (int)Math.Round(EdgeDip * scale);
        var slide = (int)Math.Round(SlideDip * scale * away);
        var side = taskbar ??= TaskbarSide(screen);

        // Example at scale 1, bottom taskbar, work area bottom 1040, height 120: y = 1040-120-12 =
        // 908, and with away=1 it is 922, rising to 908 as the slide ends.
        var x = side == Side.Left ? area.X + edge : area.Right - width - edge;
        var y = side == Side.Top ? area.Y + edge : area.Bottom - height - edge;
        (x, y) = side switch
        {
            Side.Top => (x, y - slide),
            Side.Left => (x - slide, y),
            Side.Right => (x + slide, y),
            _ => (x, y + slide),
        };

        // Keeps the popup topmost at its current size without activating it.
        if (hwnd != 0) SetWindowPos(hwnd, TopmostZ, x, y, 0, 0, NoSize | NoActivateMove);
        else Position = new PixelPoint(x, y);
    }

    // The standard shell test: a maximised window can't overlap the taskbar, so the gap
    // between a monitor and its working area is the bar. SHAppBarMessage answers when the
    // working area covers the whole monitor.
    private static Side TaskbarSide(Screen screen)
    {
        var area = screen.WorkingArea;
        var bounds = screen.Bounds;
        if (area.Y > bounds.Y) return Side.Top;
        if (area.X > bounds.X) return Side.Left;
        if (area.Right < bounds.Right) return Side.Right;
        if (area.Bottom < bounds.Bottom) return Side.Bottom;

        // cbSize tells the shell which structure size is being passed.
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
        // When the call fails, or shell32 isn't there, the bottom edge is assumed.
        try { if (SHAppBarMessage(5, ref data) == 0) return Side.Bottom; }
        catch (DllNotFoundException) { return Side.Bottom; }
        // Maps the edge the shell reports onto a Side, with any other value treated as the bottom.
        return data.uEdge switch
        {
            0 => Side.Left,
            1 => Side.Top,
            2 => Side.Right,
            _ => Side.Bottom,
        };
    }

    private void RoundCorners()
    {
        // The shell-assigned corner carries no border of its own, so the flyout's 1px
        // border would square off. The OS corner extends that border by a pixel instead.
        if (hwnd == 0) return;
        var corner = 2;
        DwmSetWindowAttribute(hwnd, 33, ref corner, sizeof(int));
    }

    #region Win32
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y,
                                            int w, int h, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("shell32.dll", EntryPoint = "SHAppBarMessage")]
    private static extern nuint SHAppBarMessage(uint message, ref APPBARDATA data);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    private static readonly IntPtr TopmostZ = new(-1);

    private const int ExStyle = -20;
    private const uint NoActivate = 0x08000000;
    private const uint ToolWindow = 0x00000080;
    private const int Layered = 0x00080000;
    private const uint LwaAlpha = 0x2;
    private const uint WmMouseActivate = 0x0021;
    private const nint MaNoActivate = 3;
    private const uint NoSize = 0x1;
    private const uint NoActivateMove = 0x0010;

    /// <summary>
    /// Field order follows the Win32 layout the P/Invoke calls marshal into.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }

    private struct APPBARDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }
    #endregion
}
