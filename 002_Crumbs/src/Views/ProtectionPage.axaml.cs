using Avalonia.Controls;
using Crumbs.Core.Protection;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    public ProtectionPage()
    {
        // Loads the AXAML markup; named controls stay null until this runs.
        InitializeComponent();
    }

}
