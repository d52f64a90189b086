using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentIcons.Avalonia;

namespace Crumbs.Views;

public partial class LeftoverGroupCard : UserControl
{
    public LeftoverGroupCard()
    {
        // Loads the markup, whose Title, Detail, Keep and Items bindings read the DataContext (a LeftoverGroup).
        InitializeComponent();
    }
}
