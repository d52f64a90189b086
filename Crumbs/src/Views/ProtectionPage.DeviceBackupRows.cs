/*
 * Builds the visual for one device-backup row and closes an open page menu when the pointer is
 * pressed outside it. BuildBackupRow returns a StackPanel holding a hairline divider, then a
 * three-column grid: phone icon, name and detail text, and a trailing slot shared by a recycle
 * button and a Recent caption. Every changing value in the row comes from bindings, so one built
 * row can show any backup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Crumbs.Controls;
using Crumbs.Theme;

namespace Crumbs.Views
{
    public partial class ProtectionPage : UserControl
    {
        private void OnAnyPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses inside the menu are ignored so its own items still work; with no menu or a
            // non-Visual source, nothing happens.
            if (this.FindDescendantOfType<PageMenu>() is { } menu && e.Source is Visual src && !menu.IsAncestorOf(src))
                menu.Close();
        }

        /// <summary>
        /// All bindings resolve by name against the row's DataContext, a DeviceBackupRow: Divider,
        /// Name, Detail, Remove, IsOld and IsRecent.
        /// </summary>
        private static Control BuildBackupRow()
        {
            var row = new StackPanel();

            // The 62 is the grid's 16 left margin plus the 32 icon plus the texts' 14 left margin,
            // so the hairline starts under the text, not the icon.
            var divider = new Border { Margin = new Thickness(62, 0, 0, 0) };
            divider.Classes.Add("hairline");
            divider.Bind(Visual.IsVisibleProperty, new Binding("Divider"));
            row.Children.Add(divider);

            // The icon and trailing slot take only their own width; the texts get the rest.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(16, 12, 16, 12)
            };
            row.Children.Add(grid);

            var icon = new IconTile
            {
                Symbol = "Phone",
                Color = T.Neutral,
                Size = 32
            };
            grid.Children.Add(icon);

            var texts = new StackPanel
            {
                Margin = new Thickness(14, 0, 12, 0),
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var title = new TextBlock();
            title.Classes.Add("rowTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            texts.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Classes.Add("rowSub");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Detail"));
            texts.Children.Add(subtitle);

            var recycle = new Button
            {
                Content = "Move to Recycle Bin",
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(recycle, 2);
            recycle.Classes.Add("secondary");
            recycle.Classes.Add("small");
            recycle.Bind(Button.CommandProperty, new Binding("Remove"));
            recycle.Bind(Visual.IsVisibleProperty, new Binding("IsOld"));
            grid.Children.Add(recycle);

            var recent = new TextBlock
            {
                Text = "Recent",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Shares column 2 with the recycle button, so IsOld and IsRecent decide which one
            // is seen.
            Grid.SetColumn(recent, 2);
            recent.Classes.Add("caption");
            recent.Bind(Visual.IsVisibleProperty, new Binding("IsRecent"));
            grid.Children.Add(recent);

            // No DataContext is set here, so the bindings only resolve once the host supplies one.
            return row;
        }
    }
}
