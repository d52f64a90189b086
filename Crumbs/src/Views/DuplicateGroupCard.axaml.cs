using Avalonia.Controls;

namespace Crumbs.Views;

/// One group of duplicate files on the Space page, bound to a DuplicateGroupRow.
public partial class DuplicateGroupCard : UserControl
{
    public DuplicateGroupCard() => InitializeComponent();
}
