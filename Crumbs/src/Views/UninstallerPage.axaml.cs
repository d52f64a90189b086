/*
 * An Avalonia user control whose constructor loads the layout from its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Crumbs.Views
{
    public partial class UninstallerPage : UserControl
    {
		public UninstallerPage()
		{
			InitializeComponent();
		}
	}
}
