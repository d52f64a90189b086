/*
 * Holds the model's bindable UI state as generated observable properties and forwards each change
 * to the properties derived from it. Setting Toast starts a 3.5-second timer that clears it on the
 * UI thread unless a newer toast has replaced it. Changing Inspector refreshes every inspector
 * flag and the title.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

public sealed partial class AppModel : ObservableObject
{
    [ObservableProperty]
    private bool scanning;


    [ObservableProperty]
    private string? toast;

    [ObservableProperty]
    private InspectorKind inspector = InspectorKind.None;

    [ObservableProperty] private bool showUnlock;
    [ObservableProperty]
    private bool showSettings;

    // ---------------------------------------------------------------
    // Settings
    // ---------------------------------------------------------------

    [ObservableProperty] private string? crumbsUpdate;

    [ObservableProperty] private string? settingsSection = "look";

    [ObservableProperty] private bool confirmEmptyBin;
    [ObservableProperty] private bool showSystemProcesses;
    [ObservableProperty] private bool showSetup;

    [ObservableProperty]
    private int spaceView;

    [ObservableProperty]
    private UninstallerFilter uninstallerFilter;
    [ObservableProperty]
    private int uninstallerSortIndex;

    [ObservableProperty]
    private string? closeAppsQuestion;

    // ---------------------------------------------------------------
    // Derived properties and notification handlers
    // ---------------------------------------------------------------

    partial void OnScanningChanged(bool value) => OnPropertyChanged(nameof(Working));
    partial void OnScanStageChanged(string value) => OnPropertyChanged(nameof(Subline));

    partial void OnToastChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowToast));
        // Clearing to null starts no timer, so the clear that a timer performs doesn't set off
        // another one.
        if (value is null) return;
        // Each toast takes a fresh id: if toast 1 is followed by toast 2 two seconds later, toast
        // 1's timer finds id 2 and leaves toast 2 showing.
        var id = ++toastId;
        _ = Task.Delay(3500).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            // Only clear it if no newer toast came in since.
            if (id == toastId) Toast = null;
        }));
    }

    /// <summary>
    /// The open state, the title and every Is...Inspector flag derive from this one value, so they
    /// are all re-raised together.
    /// </summary>
    partial void OnInspectorChanged(InspectorKind value)
    {
        OnPropertyChanged(nameof(InspectorOpen));
        OnPropertyChanged(nameof(IsScoreInspector));
        OnPropertyChanged(nameof(IsProcessorInspector));
        OnPropertyChanged(nameof(IsMemoryInspector));
        OnPropertyChanged(nameof(IsStorageInspector));
        OnPropertyChanged(nameof(InspectorTitle));
    }
}
