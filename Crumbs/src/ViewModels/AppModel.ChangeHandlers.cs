/*
 * Hooks that run after generated observable properties change, re-raising dependent bindings and
 * starting work lazily.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Crumbs.Notify;

namespace Crumbs.ViewModels;

public sealed partial class AppModel : ObservableObject
{
    partial void OnShowSettingsChanged(bool value)
    {
        // Closing the settings view skips the reload, so the notification setting is re-read only
        // when it opens.
        if (!value) return;
        windowsNotifications = Toasts.Setting();
        OnPropertyChanged(nameof(WindowsBlocksNotifications));
        OnPropertyChanged(nameof(WindowsNotificationsText));
    }

    partial void OnAppsByMemoryChanged(bool value) => AppsChanged();

    partial void OnShowSystemProcessesChanged(bool value) => AppsChanged();

    partial void OnSpaceViewChanged(int value)
    {
        OnPropertyChanged(nameof(SpaceBrowsing));
        OnPropertyChanged(nameof(SpaceLargeOld));
        OnPropertyChanged(nameof(SpaceDuplicates));
        // View 1 starts the search only when no result is stored yet and no scan is running.
        if (value == 1 && largeOld == null && !spaceBusy) FindLargeOld();
    }

    partial void OnUninstallerFilterChanged(UninstallerFilter value) => NotifyUninstaller();

    partial void OnUninstallerSortIndexChanged(int value) => OnPropertyChanged(nameof(InstalledRows));

    partial void OnUninstallerSearchChanged(string value) => NotifyUninstaller();
}
