/*
 * Formats Freed's values as bytes and mirrors pointer hover over Box into the AppModel's
 * HudHovered flag.
 */
using Avalonia.Controls;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class CleanHud : UserControl
{
    public CleanHud()
    {
        InitializeComponent();
        Freed.Format = v => Core.Fmt.Bytes(v);
        Box.PointerEntered += (_, _) =>
        {
            // Hover is ignored while DataContext isn't an AppModel.
            if (DataContext is AppModel m) m.HudHovered = true;
        };
        Box.PointerExited += (_, _) =>
        {
            if (DataContext is AppModel m) m.HudHovered = false;
        };
    }
}
