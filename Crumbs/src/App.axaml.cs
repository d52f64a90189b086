using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.Theme;
using Crumbs.ViewModels;
using Crumbs.Views;
using FluentAvalonia.Styling;
using Microsoft.Win32;

namespace Crumbs;

/// <summary>
/// The tray application. It owns the single model, the window and the tray panel, and lets
/// rendering and memory sleep while nothing is on screen.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Set once the desktop lifetime is up; it stays null when the app runs under any other
    /// lifetime.
    /// </summary>
    public static AppModel Model { get; private set; } = null!;

    // What we're looking after; and whether Quit has been chosen, which lets the window through to really close.
    private Watcher watcher = null!;
    private Shell? window;
    private IClassicDesktopStyleApplicationLifetime? desktop;
    public static bool Quitting { get; private set; }
    private bool started;
    /// <summary>
    /// Starts the model and watcher. It runs at most once, whichever comes first: the login timer,
    /// the window or the panel.
    /// </summary>
    private Action? begin;
    private IDisposable? beginLater;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The toast registration comes first thing (see Toasts.Register).
            Toasts.Register();
            this.desktop = desktop;
            Model = new AppModel(Backends.Create(), Backends.CreateActions());
            // The choice in settings wins, unless an override is given on the command line.
            RequestedThemeVariant = Options.Theme ?? Model.ThemeChoice;
            Model.ThemeChoiceChanged += () => RequestedThemeVariant = Options.Theme ?? Model.ThemeChoice;

            // The theme's per-view colors need the theme at hand - styles can't ask what's loaded.
            T.SetTheme(ActualThemeVariant == ThemeVariant.Light, Resources);
            // A change of theme re-applies it and rebuilds the open window, which keeps its old paint otherwise.
            ActualThemeVariantChanged += (_, _) => { T.SetTheme(ActualThemeVariant == ThemeVariant.Light, Resources); window?.Rebuild(); };

            // An unhandled exception on the UI thread is logged rather than taking the app down.
            Dispatcher.UIThread.UnhandledException += (_, e) => { ErrorLog.Write(e.Exception); e.Handled = true; };

            // The render timer sleeps when idle, so input and model changes wake it.
            ScrollFade.Install();
            CalmRenderTimer.WakeOnInput();
            Model.Changed += () => CalmRenderTimer.Wake(1500);

            // A style change applies the new look, and the open window is rebuilt under it - its own
            // colors were painted when it was built.
            Model.StyleChanged += () => { T.Apply(Model.Style, Resources); window?.Rebuild(); };

            // A tap on a notice opens the matching page in the app (see OpenLink), and every notice that
            // appears leaves a trace on Recent.
            Popups.Follow = OpenLink;
            Popups.Shown += Model.AddRecent;

            // A popup keeps the render timer awake even when quiet, so once the last popup goes
            // and nothing else is open, quiet is applied again.
            Popups.Gone += () => { if (window == null && panel == null) SetQuiet(true); };
            Popups.Expired += alert => Model.NoticeCleared(alert.Kind, alert.Subject);

            // A page given on the command line opens first; one outside the simple set needs the detailed density.
            if (Options.Page is { } startPage && Pages.Parse(startPage) is { } page)
            {
                if (!Pages.Simple.Contains(page)) Model.Density = Density.Detailed;
                Model.Page = page;
            }

            SetUpTray();

            if (Options.Background) SetQuiet(true);
            else ShowWindow();

            // A first run shows the setup, and the start-up fix is held until it is dealt with. Skipped in the
            // background, the demo, snapshots and benchmarks.
            bool setupFirst = Model.Settings.FirstLaunch && !Demo.Active && !Options.Background
                && Options.SnapshotFolder == null && !Options.Perf && !Options.Bench;
            if (setupFirst) Model.ShowSetup = true;

            watcher = new Watcher(Model);
            begin = () =>
            {
                if (started) return;
                started = true;
                // Dropping the pending login timer keeps it from firing later; the started flag
                // would make it a no-op anyway.
                beginLater?.Dispose();
                // The start-up fix waits out a first run.
                Model.Start(!setupFirst);
                watcher.Start();
            };
            // At login the start waits a minute and a half, unless the window or the panel is opened sooner.
            if (Options.AtLogin) beginLater = DispatcherTimer.RunOnce(begin, TimeSpan.FromSeconds(90));
            else begin();

            ListenForSecondLaunch();
            // Any link but a mute opens the window, which runs begin at once and skips the login
            // wait.
            if (Options.Link is { } link) OpenLink(link);
            Tools.RunFromCommandLine(Model, () => window);
        }
        base.OnFrameworkInitializationCompleted();
    }

    public void ShowWindow()
    {
        // Opening the window counts as a start, so it never waits out the ninety seconds.
        begin?.Invoke();
        if (window == null)
        {
            window = new Shell { DataContext = Model };
            window.Closed += (_, _) =>
            {
                window = null;
                // The panel may still be open, and it needs the render timer awake.
                SetQuiet(panel == null);
                // History is written out when the window closes.
                Model.History.Save();
            };
        }
        SetQuiet(false);
        // A minimized window is restored and brought forward.
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void CloseWindow() => window?.Close();

    // No open windows, and nothing on screen asking for a reaction, means render ticks have no job - stop them.
    // A live popup needs its own fade to finish, so it wakes the guard itself.
    private void SetQuiet(bool quiet)
    {
        Model.Monitor.Quiet = quiet;
        // Quiet stops rendering only while no popup is on screen, because a popup has a fade to
        // finish.
        CalmRenderTimer.Asleep = quiet && !Popups.Showing;
        if (!quiet) return;
        Model.ReleaseSpace();
        Model.StopMeasuringApps();
        // The compacting only runs once everything is let go, and not mid-popup.
        Action collect = () => { if (Model.Monitor.Quiet && !Popups.Showing) GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true); };
        DispatcherTimer.RunOnce(collect, TimeSpan.FromSeconds(5));
    }

    public void Quit()
    {
        // Set before shutdown, so the window closes that shutdown brings are let through.
        Quitting = true;
        // History is saved at once rather than on its usual delay.
        Model.History.SaveNow();
        // The lifetime runs with explicit shutdown, so this is the only way the app ends; closing
        // the window leaves it in the tray.
        desktop?.Shutdown();
    }

    private void SetUpTray()
    {
        var menu = new NativeMenu();
        var open = new NativeMenuItem("Open Crumbs");
        open.Click += (_, _) => ShowWindow();
        var fix = new NativeMenuItem("Fix All");
        fix.Click += (_, _) => { ShowWindow(); Model.FixAll(); };
        var quit = new NativeMenuItem("Quit Crumbs");
        quit.Click += (_, _) => Quit();
        menu.Items.Add(open);
        menu.Items.Add(fix);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);

        var tray = new TrayIcon { Icon = TrayGlyph(), ToolTipText = "Crumbs", Menu = menu };
        tray.Clicked += (_, _) => TogglePanel();
        TrayIcon.SetIcons(this, new TrayIcons { tray });

        // The tray glyph is drawn in one of two colours, chosen by the taskbar it sits on. It is redrawn when the
        // platform's colours change or the personalization key in the registry does.
        if (PlatformSettings is { } settings) settings.ColorValuesChanged += (_, _) =>
            Dispatcher.UIThread.Post(() => { if (TaskbarIsLight() != trayLight) tray.Icon = TrayGlyph(); });
        try
        {
            if (Registry.CurrentUser?.OpenSubKey(PersonalizeKey) is { } key)
                modeWatch = new KeyWatch(key, () => { if (TaskbarIsLight() != trayLight) tray.Icon = TrayGlyph(); },
                    a => Dispatcher.UIThread.Post(a));
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            ErrorLog.Write(e);
        }
    }

    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private KeyWatch? modeWatch;

    // Which glyph the tray was given, so it is only redrawn when the taskbar has really changed.
    private static bool trayLight;

    /// <summary>The taskbar follows the system theme; a value that can't be read counts as dark.</summary>
    private static bool TaskbarIsLight()
    {
        // The value is compared with 1, so a missing value, another number or another type reads
        // as dark.
        try { using var key = Registry.CurrentUser?.OpenSubKey(PersonalizeKey); return key?.GetValue("SystemUsesLightTheme") is 1; }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    // The glyph comes from the icon file that matches the taskbar's colour.
    private static WindowIcon TrayGlyph()
    {
        trayLight = TaskbarIsLight();
        return new WindowIcon(AssetLoader.Open(new Uri("avares://Crumbs/Assets/tray-" + (trayLight ? "light" : "dark") + ".ico")));
    }

    // The small window the tray icon opens, on the same view-model.
    private TrayPanel? panel;

    private void TogglePanel()
    {
        begin?.Invoke();
        // A second tap closes the panel; its Closed handler then clears the field.
        if (panel != null) { panel.Close(); return; }
        panel = new TrayPanel { DataContext = Model };
        panel.Closed += (_, _) => { panel = null; SetQuiet(window == null); };
        SetQuiet(false);
        panel.Show();
        panel.Activate();
    }

    // ---- one instance ---------------------------------------------------------------------------------------------------------
    // A second launch with nothing else in it asks the running one to come forward, through a named event - and a link given
    // with it is left where it can find it, in a file, for the instance that is already running to act on.

    private static string LinkFile => Path.Combine(AppPaths.Data, "link");

    public static void LeaveLink(string link)
    {
        // A link that can't be written is lost, but the Show event still brings the running copy
        // forward.
        try { Directory.CreateDirectory(AppPaths.Data); File.WriteAllText(LinkFile, link); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the event still brings it forward */ }
    }

    private static string? TakeLink()
    {
        try
        {
            if (!File.Exists(LinkFile)) return null;
            var link = File.ReadAllText(LinkFile).Trim();
            // Deleted once read, so a link is acted on once. A later plain launch then just shows
            // the window.
            File.Delete(LinkFile);
            return link;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>What a link asks for: <c>crumbs:open/&lt;page&gt;</c>, <c>crumbs:settings/notifications</c>, or
    /// <c>crumbs:mute/&lt;kind&gt;</c> (see Page ids and NoticeKinds). Anything unrecognised brings the app forward.</summary>
    public void OpenLink(string link)
    {
        // Everything after the prefix is split once: "crumbs:open/cleanup/" gives "open" and
        // "cleanup", and "crumbs:open/a/b" gives "open" and "a/b". "crumbs:open" gives one part
        // and only shows the window.
        var parts = link["crumbs:".Length..].Trim('/').Split('/', 2);
        if (parts.Length < 2) { ShowWindow(); return; }
        // A mute only mutes and opens nothing. A mute with an unknown kind falls through to the
        // last branch and shows the window.
        if (parts[0].Equals("mute", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<NoticeKind>(parts[1], true, out var kind)) Model.MuteNotice(kind);
        else if (parts[0].Equals("open", StringComparison.OrdinalIgnoreCase)) { ShowWindow(); if (Pages.Parse(parts[1]) is { } page) Model.GoCommand.Execute(page); }
        else if (parts[0].Equals("settings", StringComparison.OrdinalIgnoreCase)) { ShowWindow(); Model.OpenNotificationSettings(); }
        else ShowWindow();
    }

    private void ListenForSecondLaunch()
    {
        // The demo runs beside a real copy without the mutex, so it must not answer that copy's
        // launches.
        if (Demo.Active) return;
        // Auto-reset: several launches that signal before the wait returns wake it only once.
        var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\IxvaBex.Crumbs.Show");
        var quit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\IxvaBex.Crumbs.Quit");
        var thread = new System.Threading.Thread(() =>
        {
            while (true)
            {
                // A plain launch raises Show and --quit raises Quit, so this waits on both.
                if (System.Threading.WaitHandle.WaitAny(new[] { show, quit }) != 0) break;
                Dispatcher.UIThread.Post(() =>
                {
                    // The link file is read on the UI thread after the wake, because the second
                    // launch writes it before signalling.
                    if (TakeLink() is { } link) OpenLink(link);
                    else ShowWindow();
                });
            }
            Dispatcher.UIThread.Post(Quit);
        }) { IsBackground = true, Name = "Show or quit on request" };
        thread.Start();
    }
}
