using Avalonia.Controls;

namespace Crumbs.Views;

/// The crumb bar and drive buttons above the Space list: SpacePage takes its two templates.
public partial class SpaceCrumbBar : UserControl
{
    public SpaceCrumbBar() => InitializeComponent();
}
