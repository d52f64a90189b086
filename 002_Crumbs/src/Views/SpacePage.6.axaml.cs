using Avalonia.Controls;

namespace Crumbs.Views;

public partial class SpacePage : UserControl
{
    /// <summary>
    /// Loads the markup; everything shown comes from bindings on DataContext.
    /// </summary>
    public SpacePage() => InitializeComponent();
}
