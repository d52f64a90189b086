namespace Crumbs.Views;

using Avalonia.Controls;

public partial class SpacePage : UserControl
{
    public SpacePage()
    {
        // Loads the AXAML tree; without it the page shows nothing.
        this.InitializeComponent();
    }
}
