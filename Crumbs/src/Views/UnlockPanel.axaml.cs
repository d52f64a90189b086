using Avalonia.Controls;
using Avalonia.Interactivity;
using Crumbs.Core;
using Crumbs.ViewModels;

namespace Crumbs.Views;

/// <summary>
/// The key entry: the unlock sheet and the last step of setup. Activation is the model's; this
/// only passes the key on and shows why it didn't go through.
/// </summary>
public partial class UnlockPanel : UserControl
{
    public UnlockPanel()
    {
        InitializeComponent();
    }

    private async void ActivateKey(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AppModel m) return;
        FailureText.IsVisible = false;
        // Held off while the server is asked, so one key is not sent twice.
        ActivateButton.IsEnabled = false;
        try
        {
            await m.ActivateLicense(KeyBox.Text ?? "");
        }
        catch (License.Failure failure)
        {
            // The failures carry their own wording: a mistyped key, a refund, too many PCs, no connection.
            FailureText.Text = failure.Message;
            FailureText.IsVisible = true;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }
}
