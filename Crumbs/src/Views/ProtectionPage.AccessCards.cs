/*
 * Builds the access-capability cards in code rather than XAML. A static panel template stacks the
 * cards 10 apart. Each card has a header row with an icon tile, the name and status text, and a
 * Settings button, followed by a list of apps. That list draws each item with BuildAppRow, whose
 * rows bind to AccessAppRow properties. Both builders only create controls and bindings, and data
 * arrives later through DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.ViewModels;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    /// <summary>
    /// Because the template runs its function on each build, every items host gets its own
    /// StackPanel even though the field is shared.
    /// </summary>
    private static readonly FuncTemplate<Panel> CardsPanel = new(() => new StackPanel { Spacing = 10 });

    private static Control BuildAccessCard()
    {
        // Auto, star, Auto: the icon and the button keep their natural widths, and the text column
        // takes only what remains, so long text cannot push the button off the card.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 14, 16, 14)
        };

        var tile = new IconTile { Color = Crumbs.Theme.T.Info, Size = 32 };
        // Card bindings resolve against the card's DataContext, a CapabilityRow: Icon, Name,
        // Status, OpenSettings, Apps and HasApps.
        tile.Bind(IconTile.SymbolProperty, new Binding("Icon"));
        header.Children.Add(tile);

        var texts = new StackPanel
        {
            Margin = new Thickness(14, 0, 12, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);

        var titleText = new TextBlock();
        titleText.Classes.Add("rowTitle");
        titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(titleText);

        var subtitleText = new TextBlock();
        subtitleText.Classes.Add("rowSub");
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Status"));
        // The ellipsis takes effect because column 1 is star-sized and so caps the text's width.
        subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        texts.Children.Add(subtitleText);

        header.Children.Add(texts);

        var settingsButton = new Button();
        Grid.SetColumn(settingsButton, 2);
        settingsButton.Classes.Add("secondary");
        settingsButton.Classes.Add("small");
        settingsButton.Content = "Settings";
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettings"));
        settingsButton.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(settingsButton);

        var apps = new ItemsControl();
        apps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Apps"));
        // Hiding the list when HasApps is false also drops its 6-pixel bottom margin.
        apps.Bind(Visual.IsVisibleProperty, new Binding("HasApps"));
        apps.Margin = new Thickness(0, 0, 0, 6);
        // Both template parameters are ignored, and each row gets its data from the item's
        // DataContext.
        apps.ItemTemplate = new FuncDataTemplate<AccessAppRow>((_, _) => BuildAppRow());

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(apps);

        var card = new Border
        {
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 10, 10),
            Child = content
        };
        card.Classes.Add("card");
        return card;
    }

    private static Control BuildAppRow()
    {
        var row = new StackPanel();

        // 62 is 16 of header margin plus the 32 tile plus 14 of text margin, so dividers and app
        // rows line up under the card title.
        var divider = new Border { Margin = new Thickness(62, 0, 0, 0) };
        divider.Classes.Add("hairline");
        row.Children.Add(divider);

        var line = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(62, 8, 18, 8)
        };

        var icon = new AppIcon();
        icon.Bind(AppIcon.PathProperty, new Binding("ExePath"));
        icon.Fallback = "Apps";
        icon.Size = 20;
        line.Children.Add(icon);

        var nameText = new TextBlock();
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontSize = 13;
        nameText.Margin = new Thickness(10, 0, 8, 0);
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        line.Children.Add(nameText);

        var detailText = new TextBlock();
        Grid.SetColumn(detailText, 2);
        // This text sits in an Auto column and is never trimmed, so a long value narrows the name
        // column instead.
        detailText.Bind(TextBlock.TextProperty, new Binding("When"));
        detailText.Classes.Add("caption");
        detailText.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(detailText);

        row.Children.Add(line);
        return row;
    }
}
