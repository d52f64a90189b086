/*
 * Loads the view's markup, then makes Selected display its values through Fmt.Bytes.
 */
using Avalonia.Controls;

namespace Crumbs.Views;

public partial class CleanupPage : UserControl
{
    public CleanupPage()
    {
        InitializeComponent();
        // Must run after InitializeComponent, which assigns the named Selected control.
        Selected.Format = v => Crumbs.Core.Fmt.Bytes(v);
    }
}
