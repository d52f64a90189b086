using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Crumbs.Views;

public partial class InspectorPanel : UserControl
{
    /// <summary>
    /// DataContext is the AppModel inherited from Shell; bindings are compiled against it.
    /// </summary>
    public InspectorPanel()
    {
        InitializeComponent();
    }
}
