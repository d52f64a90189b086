using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Theme;
using Crumbs.ViewModels;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using Page = Crumbs.Core.Page;

namespace Crumbs.Views;

public partial class Shell : FAAppWindow
{
    Fluent.SettingsView settings;
    FAContentDialog unlock;
    FAContentDialog confirmBin;
    FAContentDialog setup;
    FAContentDialog closeApps;

    /// <summary>
    /// Throws if DataContext is not an AppModel, so the handlers that use it need the model set
    /// before they fire.
    /// </summary>
    AppModel Model => (AppModel)DataContext!;

    public Shell()
    {
        InitializeComponent();
        TitleBar.ExtendsContentIntoTitleBar = true;

        // Each of these wakes the render timer for a while, then it settles again.
        Activated += (_, _) => { Model.Monitor.SetActive(true); CalmRenderTimer.Wake(1000); };
        // Setup that was requested before the window became visible is shown here, because
        // DialogsAsked only opens it on a visible window.
        Opened += (_, _) => { CalmRenderTimer.Wake(2000); UseSolidBackground(); if (Model.ShowSetup && setup == null) ShowSetup(); };
        SizeChanged += (_, _) => CalmRenderTimer.Wake(500);
        // The live sampling stops as soon as you look away.
        Deactivated += (_, _) => Model.Monitor.SetActive(false);

        // A frosted backdrop behind solid pages reads as seeing straight
        // through, so dark uses the window colour Windows 11 itself uses.
        ActualThemeVariantChanged += (_, _) => UseSolidBackground();
    }

    void UseSolidBackground()
    {
        // Looks the brush up for the current theme variant and falls back to fixed colours when
        // the resource is missing.
        Background = this.TryFindResource("SolidBackgroundFillColorBaseBrush", ActualThemeVariant, out var v) && v is Avalonia.Media.IBrush b
            ? b
            : new Avalonia.Media.SolidColorBrush(ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
                ? Avalonia.Media.Color.Parse("#202020") : Avalonia.Media.Color.Parse("#F3F3F3"));
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext, null included, leaves the current subscriptions unchanged.
        if (DataContext is not AppModel m) return;
        m.PageChanged += ShowPage;
        m.PropertyChanged += SettingsShown;
        m.PropertyChanged += DialogsAsked;
        // Unsubscribes the model captured above, not Model, so the handlers come off the same
        // instance even if DataContext changes later.
        Closed += (_, _) => { m.PageChanged -= ShowPage; m.PropertyChanged -= SettingsShown; m.PropertyChanged -= DialogsAsked; };
        ShowPage();
    }

    void SettingsShown(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppModel.ShowSettings)) ShowPage();
    }

    readonly System.Collections.Generic.Dictionary<Page, Control> pages = new();

    void ShowPage()
    {
        // Pages are hidden rather than removed while settings is open, so each one keeps its
        // state.
        if (Model.ShowSettings)
        {
            // Built once and brought forward after, so opening it again keeps the
            // folders you set up and the place you were in.
            if (settings is null) PageHost.Children.Add(settings = new Fluent.SettingsView());
            foreach (var p in pages.Values) p.IsVisible = false;
            settings.IsVisible = true;
            return;
        }
        if (settings is not null) settings.IsVisible = false;

        var page = Model.Page;
        // Each page is built on its first visit and kept after that.
        if (!pages.TryGetValue(page, out var v))
        {
            v = Build(page);
            pages[page] = v;
            PageHost.Children.Add(v);
        }
        foreach (var (p, c) in pages) c.IsVisible = p == page;

        // Each one recalculates what it reports on the way in, so opening the
        // page tells the truth instead of what was true the last time you were
        // there.
        if (page == Page.Health) Model.LoadHealth(false);
        if (page == Page.Apps) Model.CheckHungApps();
        if (page == Page.Uninstaller) Model.UninstallerShown();
        // The Cleanup page holds the Tidy up section too.
        if (page is Page.Tidy or Page.Cleanup) Model.LoadTidy(false);
        if (page == Page.Protection) Model.LoadProtection();
        if (page == Page.Space) Model.LoadSpace();
        if (page == Page.Startup) Model.LoadStartupSpeed();
        if (page == Page.Health) { Model.LoadBackup(); Model.LoadBatteryReport(); }
    }

    /// <summary>
    /// The default arm covers History and any other page value.
    /// </summary>
    static Control Build(Page p) => p switch
    {
        Page.Overview => new Fluent.OverviewView(),
        Page.Cleanup => Legacy(new CleanupPage()),
        Page.Space => Legacy(new SpacePage()),
        Page.Protection => Legacy(new ProtectionPage()),
        Page.Tidy => Legacy(new CleanupPage()),
        Page.Apps => Legacy(new AppsPage()),
        Page.Uninstaller => Legacy(new UninstallerPage()),
        Page.Startup => Legacy(new StartupPage()),
        Page.Health => Legacy(new HealthPage()),
        _ => Legacy(new HistoryPage()),
    };

    // The clip keeps anything that overflows the page from drawing outside it.
    static Control Legacy(Control page) => new Border
    {
        Child = page,
        ClipToBounds = true,
        Styles = { new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://Crumbs/")) { Source = new Uri("avares://Crumbs/Theme/Styles.axaml") } }
    };

    /// <summary>Build the pages again, after the look changes.</summary>
    public void Rebuild()
    {
        Brand.InvalidateVisual();
        // The page cache, the settings reference and PageHost's children are cleared together, so
        // ShowPage rebuilds everything instead of finding controls that are no longer in the tree.
        pages.Clear();
        settings = null;
        PageHost.Children.Clear();
        ShowPage();
    }

    void ScrimPressed(object sender, PointerPressedEventArgs e) =>
        Model.Inspector = InspectorKind.None;

    void DialogsAsked(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppModel.ShowUnlock))
        {
            // The null check stops a repeated true from stacking a second unlock dialog over the
            // first.
            if (Model.ShowUnlock && unlock == null) _ = ShowUnlock();
            else if (!Model.ShowUnlock) unlock?.Hide();
            return;
        }
        // Only one bin confirmation is open at a time, and any answer but the primary button
        // counts as cancel.
        if (e.PropertyName == nameof(AppModel.ConfirmEmptyBin) && Model.ConfirmEmptyBin && confirmBin == null) { _ = ConfirmBin(); return; }
        if (e.PropertyName == nameof(AppModel.CloseAppsQuestion) && Model.CloseAppsQuestion is { } q && closeApps == null) { _ = AskCloseApps(q); return; }
        if (e.PropertyName == nameof(AppModel.ShowSetup))
        {
            // Wants a visible window; a hidden one shows it from Opened instead.
            if (Model.ShowSetup && setup == null && IsVisible) _ = ShowSetup();
            else if (!Model.ShowSetup) setup?.Hide();
        }
    }

    // One page, walked through a step at a time.
    async System.Threading.Tasks.Task ShowSetup()
    {
        var view = new Fluent.SetupView { DataContext = Model };
        setup = new FAContentDialog
        {
            Content = view,
            PrimaryButtonText = "Next",
            SecondaryButtonText = "Back",
            CloseButtonText = "Skip setup",
            DefaultButton = FAContentDialogButton.Primary,
        };
        void Update()
        {
            // Last step gives "Done" when licensed and "Continue free" otherwise; earlier steps
            // give "Next".
            setup.PrimaryButtonText = view.IsLast ? Model.IsLicensed ? "Done" : "Continue free" : "Next";
            setup.IsSecondaryButtonEnabled = view.Step > 0;
        }
        // On the last step the click is not cancelled, so the dialog closes and ShowSetup carries
        // on past the await.
        setup.PrimaryButtonClick += (_, e) => { if (view.IsLast) return; e.Cancel = true; view.Show(view.Step + 1); Update(); };
        // Cancelling keeps the dialog open while the steps move.
        setup.SecondaryButtonClick += (_, e) => { e.Cancel = true; view.Show(view.Step - 1); Update(); };
        // Sets the starting state before showing, so Back is disabled on step 0.
        Update();
        await setup.ShowAsync(this);
        // Runs however the dialog ends, whether by Done, Skip setup or a Hide from DialogsAsked.
        view.Apply();
        // Cleared before FinishSetup, so by then the guards in Opened and DialogsAsked no longer
        // see a dialog open.
        setup = null;
        Model.FinishSetup();
    }

    async System.Threading.Tasks.Task ShowUnlock()
    {
        var dialog = new FAContentDialog
        {
            Content = new UnlockPanel { DataContext = Model },
            CloseButtonText = "Not now",
        };
        unlock = dialog;
        await dialog.ShowAsync(this);
        // Cleared first so a later request can open a new dialog; ShowUnlock is then reset however
        // the dialog was dismissed.
        unlock = null;
        Model.ShowUnlock = false;
    }

    // This is the one clean that empties the Bin for real, so it asks first.
    async System.Threading.Tasks.Task ConfirmBin()
    {
        var dialog = new FAContentDialog
        {
            Title = "Empty the Recycle Bin for good?",
            Content = "Everything in the Recycle Bin is deleted permanently. The rest of the cleanup is unaffected.",
            PrimaryButtonText = "Clean and empty",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Close,
        };
        confirmBin = dialog;
        var result = await dialog.ShowAsync(this);
        confirmBin = null;
        if (result == FAContentDialogResult.Primary) Model.ConfirmCleanCommand.Execute(null);
        else Model.CancelConfirmCommand.Execute(null);
    }

    // Closing apps is never done for you silently. The question names what is
    // holding the uninstall up.
    async System.Threading.Tasks.Task AskCloseApps(string question)
    {
        var dialog = new FAContentDialog
        {
            Title = question,
            Content = "Crumbs asks them to close the way you would, so they can save your work. Any that stay open are skipped.",
            PrimaryButtonText = "Close and uninstall",
            CloseButtonText = "Cancel",
            DefaultButton = FAContentDialogButton.Primary,
        };
        closeApps = dialog;
        // A dialog that could not show is treated as a No, so the question
        // always gets an answer.
        var result = FAContentDialogResult.None;
        try { result = await dialog.ShowAsync(this); }
        catch (InvalidOperationException ex) { ErrorLog.Write(ex); }
        closeApps = null;
        Model.AnswerCloseApps(result == FAContentDialogResult.Primary);
    }

    void DownloadUpdate(object sender, RoutedEventArgs e) =>
        AppModel.OpenUri("https://downloads.example/crumbs/download/windows");

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            // Escape closes settings first and only clears the inspector when settings is not
            // showing.
            if (Model.ShowSettings) Model.ShowSettings = false;
            else Model.Inspector = InspectorKind.None;
        }
        else if (e.Key == Key.R && e.KeyModifiers == KeyModifiers.Control) Model.ScanAgain();
        else if (e.Key == Key.F5) Model.ScanAgain();
    }

}
