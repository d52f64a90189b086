/*
 * Builds, in code, the item template for a list of protection rows and the panel that lays those
 * rows out in two equal columns. Each row is a stack with an optional hairline divider above a
 * three-column grid holding an icon tile, a title and explanation, and a settings button. Every
 * visual value comes from a binding by property name on the item (Divider, Icon, Color, Title,
 * Explanation, OpenSettings, HasSettings), so these names are resolved only at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    internal static IDataTemplate CreateProtectionRowTemplate()
    {
        // The template accepts any item and ignores both factory arguments, so each realized item
        // gets its own new row whose bindings resolve against that item.
        return new FuncDataTemplate<object>((_, _) => BuildProtectionRow());
    }

    internal static ITemplate<Panel?> CreateProtectionPanelTemplate()
    {
        // Items fill the grid row by row; five items, for example, give three rows with one cell
        // in the last.
        return new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
    }

    private static Control BuildProtectionRow()
    {
        var root = new StackPanel();

        // 62 is the 16 row padding plus the 32 tile plus the 14 text margin, so the hairline
        // starts exactly under the text column.
        var divider = new Border
        {
            Margin = new Thickness(62, 0, 0, 0)
        };
        divider.Classes.Add("hairline");
        divider.Bind(Visual.IsVisibleProperty, new Binding("Divider"));
        root.Children.Add(divider);

        // The star middle column takes whatever width the tile and button leave, which lets the
        // explanation wrap instead of pushing the button out.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 12, 16, 12)
        };
        root.Children.Add(row);

        var tile = new IconTile();
        tile.Bind(IconTile.SymbolProperty, new Binding("Icon"));
        tile.Bind(IconTile.ColorProperty, new Binding("Color"));
        tile.Size = 32;
        row.Children.Add(tile);

        var texts = new StackPanel
        {
            Margin = new Thickness(14, 0, 12, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("rowTitle");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("rowSub");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Explanation"));
        subtitle.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(subtitle);

        var settingsButton = new Button
        {
            Content = "Open settings",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(settingsButton, 2);
        settingsButton.Classes.Add("secondary");
        settingsButton.Classes.Add("small");
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettings"));
        // The Command binding stays in place; only visibility depends on HasSettings.
        settingsButton.Bind(Visual.IsVisibleProperty, new Binding("HasSettings"));
        row.Children.Add(settingsButton);

        return root;
    }
}
