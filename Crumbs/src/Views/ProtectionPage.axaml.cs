using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    public ProtectionPage()
    {
        // Loads the AXAML markup; named controls stay null until this runs.
        InitializeComponent();
        SetupSectionNav(Sections);
        // Tunnel routing lets this run before the scroll viewer handles the wheel, so a wheel
        // scroll drops the section highlight even when the viewer marks the event handled.
        AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => ClearSectionHighlight(), RoutingStrategies.Tunnel);
        // Close any open page-menu when a click happens anywhere else in the app,
        // so it behaves like a dropdown that retracts.
        AddHandler(PointerPressedEvent, OnAnyPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        // The lists take their rows and cards from the builders in ProtectionPage.SecurityRows,
        // .AccessCards, .PrivacyCards, .PrivacyKindRows, .ExtensionCards and .DeviceBackupRows.
        SecurityList.ItemTemplate = CreateProtectionRowTemplate();
        AccessList.ItemTemplate = new FuncDataTemplate<CapabilityRow>((_, _) => BuildAccessCard());
        PrivacyList.ItemTemplate = new FuncDataTemplate<PrivacyRow>((_, _) => BuildGroupCard());
        ExtensionList.ItemTemplate = new FuncDataTemplate<ExtensionBrowserRow>((_, _) => (Control)ExtensionTemplates.BuildBrowserCard(null!));
        DeviceBackupList.ItemTemplate = new FuncDataTemplate<DeviceBackupRow>((_, _) => BuildBackupRow());
    }

}
