using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Crumbs.Views;

public partial class InspectorPanel : UserControl
{
    /// <summary>
    /// DataContext must be an InspectorViewModel; bindings are compiled against it.
    /// </summary>
    public InspectorPanel()
    {
        InitializeComponent();
    }
}
