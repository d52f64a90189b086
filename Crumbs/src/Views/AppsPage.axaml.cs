using Avalonia.Controls;
using Avalonia.Input;
using Crumbs.Theme;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class AppsPage : UserControl
{
    /// <summary>
    /// Sets no DataContext; the bindings read the AppModel inherited from Shell.
    /// </summary>
    public AppsPage() => InitializeComponent();
}
