using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Theme;
using Crumbs.ViewModels;

namespace Crumbs.Tests;

/// <summary>The real App on the headless platform, in the demo with Pro: started once, on a UI thread of its own,
/// with its data in a temp folder and Avalonia's binding errors caught.</summary>
public sealed class UiSession : IDisposable, ILogSink
{
    public readonly string Data = Directory.CreateTempSubdirectory("crumbs-ui").FullName;
    public readonly List<string> BindingErrors = [];
    readonly string oldData = AppPaths.Data;
    readonly CancellationTokenSource stop = new();
    public ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public UiSession()
    {
        AppPaths.Data = Data;
        Options.Parse(["--demo", "--pro"]);
        var up = new TaskCompletionSource();
        new Thread(() =>
        {
            try
            {
                var builder = Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
                Logger.Sink = this;
                builder.SetupWithLifetime(Lifetime);
                up.SetResult();
            }
            catch (Exception e) { up.SetException(e); return; }
            Dispatcher.UIThread.MainLoop(stop.Token);
        }) { IsBackground = true, Name = "UI" }.Start();
        up.Task.GetAwaiter().GetResult();
    }

    public T Ui<T>(Func<T> f) => Dispatcher.UIThread.InvokeAsync(f).GetAwaiter().GetResult();
    public void Ui(Action a) => Dispatcher.UIThread.InvokeAsync(a).GetAwaiter().GetResult();

    /// <summary>Runs a step on the UI thread, then lets timers and demo tasks run and lays out every open window.</summary>
    public void Step(Action a)
    {
        Ui(a);
        Thread.Sleep(300);
        Ui(() => { foreach (var w in Lifetime.Windows) w.UpdateLayout(); });
    }

    public string Errors => File.Exists(Path.Combine(Data, "errors.log")) ? File.ReadAllText(Path.Combine(Data, "errors.log")) : "";

    bool ILogSink.IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    void ILogSink.Log(LogEventLevel level, string area, object? source, string template) => Log(source, template, []);
    void ILogSink.Log(LogEventLevel level, string area, object? source, string template, params object?[] values) => Log(source, template, values);
    void Log(object? source, string template, object?[] values)
    {
        var i = 0;
        var text = System.Text.RegularExpressions.Regex.Replace(template, @"\{\w+\}", _ => $"{(i < values.Length ? values[i++] : "")}");
        lock (BindingErrors) BindingErrors.Add($"{source?.GetType().Name}: {text}");
    }

    public void Dispose()
    {
        stop.Cancel();
        Options.Parse([]);
        AppPaths.Data = oldData;
        Directory.Delete(Data, true);
    }
}

/// <summary>Alone, after the rest: Avalonia is set up once per process, and the demo switches are global.</summary>
[CollectionDefinition("UI", DisableParallelization = true)]
public class UiCollection : ICollectionFixture<UiSession>;

[Collection("UI")]
public class UiTests(UiSession s)
{
    AppModel M => App.Model;
    Window Shell => s.Lifetime.Windows.OfType<Views.Shell>().First();

    [Fact]
    public void EveryPageAndDialogOpensWithoutErrors()
    {
        // The demo scan comes first, so the pages show its results.
        for (var i = 0; i < 100 && !s.Ui(() => M.HasScanned && !M.Scanning); i++) Thread.Sleep(100);

        // Both themes, each under another look, as Settings switches them: the window is rebuilt each time.
        foreach (var (theme, look) in new[] { (2, Style.Fluent), (1, Style.Warm) })
        {
            s.Step(() => { M.ThemeIndex = theme; M.SetStyleCommand.Execute(look); });
            foreach (var density in new[] { Density.Simple, Density.Detailed })
                foreach (var page in Pages.All)
                    s.Step(() => { M.Density = density; M.GoCommand.Execute(page); });
        }
        // Firefox's history is edited inside its database, so its row says that bookmarked pages stay.
        Assert.Contains(s.Ui(() => M.PrivacyRows.SelectMany(r => r.Kinds).Select(k => k.Hint).ToList()),
            h => h.EndsWith("Bookmarked pages stay; this can't be undone"));
        s.Step(() => M.ShowSettings = true);
        s.Step(() => { foreach (var e in Shell.GetVisualDescendants().OfType<FluentAvalonia.UI.Controls.FASettingsExpander>()) e.IsExpanded = true; });
        // The look is picked in Settings and stays through a page switch.
        s.Step(() =>
        {
            var glass = Shell.GetVisualDescendants().OfType<Button>().First(b => b.Content is "Glass");
            glass.Command!.Execute(glass.CommandParameter);
        });
        s.Step(() => { M.ShowSettings = false; M.GoCommand.Execute(Core.Page.Space); });
        Assert.Equal((Style.Glass, T.Hex(0x8E7CF0)), s.Ui(() => (M.Style, T.Accent)));
        s.Step(() => M.ShowSetup = true);
        var setup = s.Ui(() => Shell.GetVisualDescendants().OfType<Views.Fluent.SetupView>().Single());
        while (!s.Ui(() => setup.IsLast)) s.Step(() => setup.Show(setup.Step + 1));
        s.Step(() => M.ShowSetup = false);
        // A first launch suggests start at login; run again, setup shows the stored answer and passing it keeps it.
        Assert.True(s.Ui(() => M.StartAtLogin));
        File.WriteAllText(Path.Combine(s.Data, "settings.json"), "{}");
        var again = s.Ui(() => Model(pro: true));
        s.Ui(() => { var view = new Views.Fluent.SetupView { DataContext = again }; view.Show(4); view.Apply(); });
        Assert.False(s.Ui(() => again.StartAtLogin));
        s.Step(() => M.ShowUnlock = true);
        s.Step(() => M.ShowUnlock = false);
        // The two questions a real clean or uninstall asks (the demo skips them), each answered by closing it.
        foreach (var ask in new Action[] { () => M.ConfirmEmptyBin = true, () => M.CloseAppsQuestion = "Close Zoom?" })
        {
            s.Step(ask);
            s.Step(() => Shell.GetVisualDescendants().OfType<FluentAvalonia.UI.Controls.FAContentDialog>().Last().Hide());
        }
        Assert.True(s.Ui(() => !M.ConfirmEmptyBin && M.CloseAppsQuestion == null));
        // Without Pro, the sheet offers the key: a licensed action opens it in that model's own window.
        var free = s.Ui(() => Model(pro: false));
        var shell = s.Ui(() => new Views.Shell { DataContext = free });
        s.Step(shell.Show);
        s.Step(() => free.UpgradeAllCommand.Execute(null));
        Assert.True(s.Ui(() => shell.GetVisualDescendants().OfType<Views.UnlockPanel>().Any(u => u.IsEffectivelyVisible)));
        s.Step(shell.Close);
        foreach (var kind in Enum.GetValues<InspectorKind>().Skip(1)) s.Step(() => M.Inspector = kind);
        s.Step(() => M.Inspector = InspectorKind.None);
        // Fix All in the demo only answers (a toast); the clean's result card is shown as the snapshot tool shows it.
        s.Step(M.FixAll);
        s.Step(() => M.PreviewResult(new CleanReport { Freed = 5_609_881_600, ItemCount = 12, ClosedApps = ["Google Chrome"] }));
        s.Step(M.DismissCleanResult);
        // An alert comes up on its own, and its Open button brings its page forward.
        var alert = new Alert(NoticeKind.RecycleBinBig, "The Recycle Bin holds 6.4 GB", "Empty it from Cleanup.", DateTime.Now);
        s.Step(() => Popups.Show(alert));
        s.Step(() => Popups.Current!.GetVisualDescendants().OfType<Button>().First(b => b.Content is "Open").RaiseEvent(new(Button.ClickEvent)));
        Assert.Equal(alert.Opens, s.Ui(() => M.Page));
        // An issue's button in the tray panel acts in the window, which comes up, and the panel closes.
        var panel = s.Ui(() => new TrayPanel { DataContext = M });
        s.Step(() => { M.GoCommand.Execute(Core.Page.Overview); Shell.Hide(); panel.Show(); });
        s.Step(() => panel.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is ActionRow && b.IsVisible).RaiseEvent(new(Button.ClickEvent)));
        Assert.True(s.Ui(() => !panel.IsVisible && Shell.IsVisible && (M.Page != Core.Page.Overview || M.Toast != null)));

        Assert.True(s.Errors == "", s.Errors);
        Assert.True(s.BindingErrors.Count == 0, string.Join("\n", s.BindingErrors));
    }

    /// <summary>The demo changes nothing and says so, each kind of action in its own words. An action that needs
    /// the licence asks for it first, so only Pro hears the answer; the rest answer either way.</summary>
    [Fact]
    public void DemoActionsAnswerWithoutDoingAnything()
    {
        var zoom = new ProcessGroup { Name = "Zoom" };
        (string Answer, bool Licensed, Action<AppModel> Act)[] actions =
        [
            ("cleaned", false, m => m.FixAll()),
            ("changed", false, m => m.RemoveStartup([])),
            ("closed", false, m => m.Quit(zoom)),
            ("moved", false, m => m.RecycleTidy(Demo.Tidy()[0])),
            ("cleared", false, m => m.ClearPrivacy(Demo.Privacy()[0], [PrivacyKind.Cache])),
            ("changed", true, m => m.FlushDnsCommand.Execute(null)),
            ("closed", true, m => m.ForceQuit(zoom)),
            ("moved", true, m => m.RemoveLeftoversCommand.Execute(null)),
            ("uninstalled", true, m => m.UninstallOne(Demo.InstalledApps()[0])),
            ("installed", true, m => m.UpgradeAllCommand.Execute(null)),
        ];
        foreach (var pro in new[] { true, false })
            s.Ui(() =>
            {
                var m = Model(pro);
                foreach (var (answer, licensed, act) in actions)
                {
                    m.Toast = null;
                    m.ShowUnlock = false;
                    act(m);
                    var asked = licensed && !pro;
                    Assert.Equal(asked ? null : $"Demo mode: nothing is {answer}.", m.Toast);
                    Assert.Equal(asked, m.ShowUnlock);
                }
            });
    }

    /// <summary>A scan whose machine readings didn't come back lands partial, and says so on the UI thread, where the
    /// window reads the toast and its timer.</summary>
    [Fact]
    public void PartialScanLandsAndSaysSo()
    {
        var m = s.Ui(() => new AppModel(new PartialBackend(), new DemoActions()));
        var toastOnUi = new List<bool>();
        m.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppModel.Toast)) lock (toastOnUi) toastOnUi.Add(Dispatcher.UIThread.CheckAccess()); };
        s.Ui(m.Scan);
        for (var i = 0; i < 50 && s.Ui(() => m.Scanning); i++) Thread.Sleep(100);
        Assert.Equal((true, "This scan is partial, and the next one starts fresh."), s.Ui(() => (m.HasScanned, m.Toast)));
        lock (toastOnUi) Assert.Equal([true], toastOnUi);
    }

    sealed class PartialBackend : IBackend
    {
        readonly DemoBackend demo = new();
        public LiveStats SampleLive() => demo.SampleLive();
        public ScanResult FullScan(LiveStats live, Action<string> progress) => new() { Processes = Demo.Result().Processes };
        public HealthInfo GatherHealth(HealthInfo? previous, bool refreshUpdates) => demo.GatherHealth(previous, refreshUpdates);
        public HealthInfo? CachedHealth() => demo.CachedHealth();
    }

    /// <summary>A model of its own on the demo, with or without Pro (which the session has on).</summary>
    static AppModel Model(bool pro)
    {
        Demo.Pro = pro;
        try { return new AppModel(new DemoBackend(), new DemoActions()); }
        finally { Demo.Pro = true; }
    }
}
