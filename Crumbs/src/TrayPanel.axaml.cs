using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Crumbs.ViewModels;

namespace Crumbs;

/// <summary>
/// The small window the tray icon opens, on the same model as the main window: the score, what is
/// worth a look, Fix All and the way into the app. A second tap on the icon closes it (App.TogglePanel).
/// </summary>
public partial class TrayPanel : Window
{
    public TrayPanel()
    {
        InitializeComponent();
        // Placed in the corner the notification area is in, and again as its height settles.
        Opened += (_, _) => Place();
        SizeChanged += (_, _) => Place();
    }

    private void Place()
    {
        if ((Screens.Primary ?? Screens.ScreenFromWindow(this)) is not { } screen) return;
        var area = screen.WorkingArea;
        var edge = (int)Math.Round(12 * screen.Scaling);
        Position = new PixelPoint(area.Right - (int)Math.Ceiling(Bounds.Width * screen.Scaling) - edge,
            area.Bottom - (int)Math.Ceiling(Bounds.Height * screen.Scaling) - edge);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) Close();
    }

    private void OpenWindow(object? sender, RoutedEventArgs e)
    {
        ((App)Application.Current!).ShowWindow();
        Close();
    }

    // An issue's button as Fix All: the window comes up first, so the page or message it leads to shows there.
    private void Perform(object? sender, RoutedEventArgs e)
    {
        ((App)Application.Current!).ShowWindow();
        ((ActionRow)((Control)sender!).DataContext!).Perform.Execute(null);
        Close();
    }

    // As the tray menu's Fix All: the window comes up first, so the clean's progress shows there.
    private void FixAll(object? sender, RoutedEventArgs e)
    {
        ((App)Application.Current!).ShowWindow();
        ((AppModel)DataContext!).FixAll();
        Close();
    }
}
