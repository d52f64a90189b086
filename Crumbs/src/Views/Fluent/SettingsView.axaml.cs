using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Crumbs.ViewModels;
using System;
using System.ComponentModel;

namespace Crumbs.Views.Fluent;

/// <summary>
/// The settings page, in one piece: appearance, start at login, cleaning,
/// notifications, schedules, the ignore list, updates, the license, help, about.
///
/// "Manage notifications…" arrives through the shared model and scrolls
/// this view to the notifications section.
/// </summary>
public partial class SettingsView : UserControl
{
    private AppModel? listening;

    public SettingsView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Listen(DataContext as AppModel);
        // Handles a request made before this view was attached.
        GoToSection();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Unsubscribing stops the model from keeping the detached view alive.
        Listen(null);
    }

    private void Listen(AppModel? m)
    {
        // Skips re-subscribing the same model, so handlers never run twice.
        if (ReferenceEquals(listening, m))
        {
            return;
        }
        if (listening != null)
        {
            listening.PropertyChanged -= ModelChanged;
        }
        listening = m;
        if (m != null)
        {
            m.PropertyChanged += ModelChanged;
        }
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "SettingsSection" or "ShowSettings")
        {
            GoToSection();
        }
        // A switch or choice the licence refused keeps what was clicked, as the binding only
        // passes on a value that differs from the last one it read; once the click is done, each
        // is read back from the model.
        if (e.PropertyName == "ShowUnlock" && listening?.ShowUnlock == true)
        {
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var c in this.GetVisualDescendants())
                {
                    (c switch
                    {
                        ToggleSwitch t => BindingOperations.GetBindingExpressionBase(t, ToggleSwitch.IsCheckedProperty),
                        ComboBox b => BindingOperations.GetBindingExpressionBase(b, ComboBox.SelectedIndexProperty),
                        _ => null,
                    })?.UpdateTarget();
                }
            });
        }
    }

    private void GoToSection()
    {
        var m = listening;
        if (m == null || !m.ShowSettings || m.SettingsSection != "Notifications")
        {
            return;
        }
        // Clearing first makes each request scroll once; the PropertyChanged this raises re-enters
        // GoToSection, which then returns early.
        m.SettingsSection = null;
        Dispatcher.UIThread.Post(() =>
        {
            // Moment after the page lays out, so the target is really there.
            if (NotificationsSection.TranslatePoint(default, Scroller) is { } loc)
            {
                // Position is relative to the viewport, so adding the current offset gives content
                // coordinates, leaving 12 px above and clamped at 0. Example: offset 300, loc.Y
                // 450 → 738.
                Scroller.Offset = new Avalonia.Vector(0,
                    Math.Max(0, Scroller.Offset.Y + loc.Y - 12));
            }
        }, DispatcherPriority.Loaded);
    }
}
