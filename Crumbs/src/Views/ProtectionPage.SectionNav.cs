using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Crumbs.Theme;
using Crumbs.ViewModels;
using FluentAvalonia.UI.Controls;

namespace Crumbs.Views;

/// <summary>Protection and privacy, in one place: the security checkup (Windows's own protection), camera, microphone and screen use, privacy cleanup (browser history and cache), browser extensions, and backups.</summary>
public partial class ProtectionPage : UserControl
{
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

    /// <summary>The section headings, in page order: the TextBlocks with the "section" class.</summary>
    readonly List<TextBlock> _headings = new();

    void SetupSectionNav(Panel sections)
    {
        _headings.Clear();
        _headings.AddRange(Headings(sections));
    }

    static IEnumerable<TextBlock> Headings(Panel sections)
        => sections.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("section"));

    /// <summary>Marks the heading of the section being read: the last one scrolled up to the top
    /// of the viewer.</summary>
    void UpdateSectionHighlight(Panel sections)
    {
        if (_scroll is null) return;
        TextBlock? current = null;
        foreach (var heading in _headings)
            if (heading.IsEffectivelyVisible && heading.TranslatePoint(default, _scroll) is { Y: <= 80 })
                current = heading;
        foreach (var heading in _headings)
            heading.Classes.Set("current", heading == current);
    }

    void ClearSectionHighlight()
    {
        foreach (var heading in _headings)
            heading.Classes.Remove("current");
    }

    /// <summary>Scrolls so the heading whose text holds <paramref name="title"/> sits near the top.
    /// A title no heading holds leaves the scroll where it is.</summary>
    static async Task ScrollSectionToTopAsync(Control page, Panel sections, ScrollViewer scroll, string title)
    {
        var heading = Headings(sections).FirstOrDefault(t => t.Text?.Contains(title, StringComparison.OrdinalIgnoreCase) == true);
        if (heading is null) return;
        // Waits for a layout pass, so a jump made before the page is arranged still finds the
        // heading's place.
        await Dispatcher.UIThread.InvokeAsync(page.UpdateLayout, DispatcherPriority.Loaded);
        if (heading.TranslatePoint(default, scroll) is { } at)
            scroll.Offset = scroll.Offset.WithY(Math.Max(0, scroll.Offset.Y + at.Y - 12));
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var bounded = availableSize;
        // Caps the measured width at 1120 whatever the StackPanel's own MaxWidth says; a 1600-wide
        // slot measures as 1120, and a 900-wide one passes unchanged.
        if (bounded.Width > 1120) bounded = bounded.WithWidth(1120);
        return base.MeasureOverride(bounded);
    }
}
