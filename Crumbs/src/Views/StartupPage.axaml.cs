/*
 * Avalonia user control; its constructor only loads its AXAML markup.
 */
using Avalonia.Controls;

namespace Crumbs.Views;

public partial class StartupPage : UserControl
{
    /// <summary>
    /// Skipping InitializeComponent would leave the control without its markup content.
    /// </summary>
    public StartupPage() => InitializeComponent();
}
