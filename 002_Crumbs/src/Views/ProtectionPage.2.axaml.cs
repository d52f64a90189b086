using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Crumbs.Theme;
using Crumbs.ViewModels;
using FluentAvalonia.UI.Controls;

namespace Crumbs.Views;

/// <summary>Protection and privacy, in one place: the security checkup (Windows's own protection), camera, microphone and screen use, privacy cleanup (browser history and cache), browser extensions, and backups.</summary>
public partial class ProtectionPage : UserControl
{
    public ProtectionPage()
    {
        InitializeComponent();
        SetupSectionNav(Sections);
        // Tunnel routing lets this run before the scroll viewer handles the wheel, so a wheel
        // scroll drops the section highlight even when the viewer marks the event handled.
        AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => ClearSectionHighlight(), RoutingStrategies.Tunnel);
    }

    ScrollViewer? _scroll;

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _scroll ??= this.FindDescendantOfType<ScrollViewer>();
        if (_scroll is not null)
        {
            _scroll.ScrollChanged += (_, _) => UpdateSectionHighlight(Sections);
            UpdateSectionHighlight(Sections);
        }
    }

    void Section_Checkup(object? sender, RoutedEventArgs e) => Jump("Check");
    void Section_BackgroundApps(object? sender, RoutedEventArgs e) => Jump("Background");
    void Section_Camera(object? sender, RoutedEventArgs e) => Jump("Camera and microphone");
    void Section_Privacy(object? sender, RoutedEventArgs e) => Jump("Privacy cleanup");
    void Section_Extensions(object? sender, RoutedEventArgs e) => Jump("Browser extensions");
    void Section_Backups(object? sender, RoutedEventArgs e) => Jump("Backups");
    void Section_FindDevice(object? sender, RoutedEventArgs e) => Jump("Find lost device");
    void Section_Usb(object? sender, RoutedEventArgs e) => Jump("USB flash drives");
    void Section_Ram(object? sender, RoutedEventArgs e) => Jump("RAM sticks");

    /// <summary>Scrolls to a section, placing its heading near the top.</summary>
    async void Jump(string title)
    {
        // Jump can run before OnLoaded has cached the scroll viewer, so it looks one up directly.
        var scroll = _scroll ?? this.FindDescendantOfType<ScrollViewer>();
        if (scroll is null) return;
        await ScrollSectionToTopAsync(this, Sections, scroll, title);
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var bounded = availableSize;
        // Caps the measured width at 1120 whatever the StackPanel's own MaxWidth says; a 1600-wide
        // slot measures as 1120, and a 900-wide one passes unchanged.
        if (bounded.Width > 1120) bounded = bounded.WithWidth(1120);
        return base.MeasureOverride(bounded);
    }

    private Views.Components.BarPanel? EnsureFreeBar()
    {
        // Built once; later calls return the same panel without refreshing its items.
        if (_freeBar is not null) return _freeBar;
        var panel = new Views.Components.BarPanel { BarHeight = 6 };
        Views.Components.MacroBlocksPanel.ApplyConstellation(panel, Theme.Palette.Slate, out _, out _);
        panel.MinWidth = 360;
        panel.MaxWidth = 620;
        panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        panel.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        // Items are filled only if the view model is already the DataContext when the bar is first
        // built; otherwise the bar stays empty.
        if (DataContext is Crumbs.ViewModels.ProtectionViewModel vm)
            panel.SetItems(FreeBarItems(panel, vm));
        _freeBar = panel;
        _freeBar.Link(null);
        return panel;
    }

    /// <summary>Builds one bar item per drive block of the view model.</summary>
    private System.Collections.Generic.IReadOnlyList<Views.Components.BarItem> FreeBarItems(Views.Components.BarPanel panel, Crumbs.ViewModels.ProtectionViewModel vm)
    {
        var dist = Views.Components.MacroBlocksPanel.DistinctFor(vm.Blocks);
        var items = new System.Collections.Generic.List<Views.Components.BarItem>(vm.Blocks.Count);
        // Counts only VolumeCategory blocks, so it is a block's position among volume categories,
        // not in vm.Blocks.
        var volumeIndex = 0;
        foreach (var b in vm.Blocks)
        {
            var isCategory = b.Kind == Crumbs.ViewModels.ProtectionBlock.DriveBlockKind.VolumeCategory;
            var cat = isCategory ? b.Category : null;
            var sw = isCategory ? Crumbs.ViewModels.FreeSpaceViewModel.SwatchFor(cat!) : Theme.Palette.SunlitSand;
            // Categories other than Free are dulled; Free and non-category blocks are not.
            var dull = isCategory && cat != Crumbs.ViewModels.ContentCategory.Free;
            items.Add(new Views.Components.BarItem(b.Name, b.Sub, DriveGlyphText(b.Kind), sw, b, dull, 1.0)
            {
                Glyph = DriveGlyphName(b.Kind),
                Detail = "open",
                Presentation = isCategory
                    ? Views.Components.MacroBlocksPanel.LargestPieceIndex(vm.Blocks, volumeIndex,
                        Crumbs.ViewModels.ProtectionBlock.DriveBlockKind.VolumeCategory, x => x.Index, x => x.Bytes) == volumeIndex
                        ? Views.Components.MacroBlocksPanel.PresentationShape(b, dist, Views.Components.MacroBlocksPanel.DonutOf(panel.Gap, panel.BarHeight))
                        : Views.Components.BlockShape.Disk
                    : Views.Components.BlockShape.Rounded
            });
            // Incremented after the item is added, so the LargestPieceIndex comparison above sees
            // the current block's own index.
            if (isCategory) volumeIndex++;
        }
        return items;
    }

    private static string DriveGlyphName(Crumbs.ViewModels.ProtectionBlock.DriveBlockKind k) => k switch
    {
        Crumbs.ViewModels.ProtectionBlock.DriveBlockKind.VolumeCategory => "HardDrive",
        _ => "List",
    };

    private static string DriveGlyphText(Crumbs.ViewModels.ProtectionBlock.DriveBlockKind k) => k switch
    {
        Crumbs.ViewModels.ProtectionBlock.DriveBlockKind.VolumeCategory => "V",
        _ => "?",
    };

    /// <summary>Hovering a block names it and highlights the matching blocks.</summary>
    private void BarHover(object? sender, Views.Components.BarHoverEventArgs e)
    {
        if (DataContext is not Crumbs.ViewModels.ProtectionViewModel vm) return;
        var refs = new List<(object, object)>();
        // A null item means the pointer left the bar and clears the name.
        vm.DriveIndexName = e.Item is null ? null : e.Item.Label + " - " + e.Item.Sub;
        // refs is shared by the caption, annotation and highlight calls below.
        refs.Add((vm, vm.DriveIndexName));
        e.Negative = vm.HoverCaption(e.Item, refs);
        _freeBar?.SetHaloStale(e.Item is not null);
        _freeBar?.Annotate(vm.RegistryArrowTargets(refs));
        _freeBar?.SetHighlightByTag(refs);
    }

    private async void BarClick(object? sender, Views.Components.BarHoverEventArgs e)
    {
        if (DataContext is not Crumbs.ViewModels.ProtectionViewModel vm) return;
        // Only items tagged with a ProtectionBlock open a drive; any other click is ignored.
        if (e.Item?.Tag is Crumbs.ViewModels.ProtectionBlock block)
        {
            await vm.OpenDrive(block);
            return;
        }
    }
}
