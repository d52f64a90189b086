using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentIcons.Avalonia;

namespace Crumbs.Views;

public partial class UninstallerPage : UserControl
{
    public UninstallerPage()
    {
        // Loads the markup, whose Title, Sub, Keep and LeftoverRows bindings read the DataContext.
        InitializeComponent();
    }
}
