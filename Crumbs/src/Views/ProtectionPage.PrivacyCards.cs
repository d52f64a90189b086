/*
 * Builds, in code, the card for one group item on the privacy page: a header with icon, name,
 * status and a clear button, a list of per-kind rule rows, and an optional footnote. Every value
 * is bound by name against the card's inherited DataContext, so one built tree serves whichever
 * item it is handed. Nested rows come from BuildRuleRow through an item template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.ViewModels;

namespace Crumbs.Views;

/// <summary>Privacy &amp; Security page.</summary>
public partial class ProtectionPage : UserControl
{
    private Control BuildGroupCard()
    {
        // Auto, star, Auto keeps the icon and button at their natural widths while the text column
        // takes the rest.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 14, 16, 14),
        };

        // No column is set, so the icon sits in column 0.
        header.Children.Add(new AppIcon
        {
            [!AppIcon.PathProperty] = new Binding("ExePath"),
            Fallback = "Globe",
            Size = 32,
        });

        var title = new TextBlock { [!TextBlock.TextProperty] = new Binding("Browser") };
        title.Classes.Add("rowTitle");

        var subtitle = new TextBlock { [!TextBlock.TextProperty] = new Binding("Status") };
        subtitle.Classes.Add("rowSub");

        var text = new StackPanel
        {
            Margin = new Thickness(14, 0, 12, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 1);
        text.Children.Add(title);
        text.Children.Add(subtitle);
        header.Children.Add(text);

        var action = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("ClearText"),
            [!Button.CommandProperty] = new Binding("Clear"),
            [!Button.IsEnabledProperty] = new Binding("CanClear"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(action, 2);
        action.Classes.Add("secondary");
        action.Classes.Add("small");
        header.Children.Add(action);

        var kinds = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Kinds"),
            ItemTemplate = new FuncDataTemplate<PrivacyKindRow>((_, _) => BuildRuleRow()),
        };

        // The 62 left inset is 16 header margin plus 32 icon size plus 14 text margin, lining the
        // hairline up with the title text.
        var hairline = new Border { Margin = new Thickness(62, 0, 0, 0) };
        hairline.Classes.Add("hairline");

        var note = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Note"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(62, 9, 18, 12),
        };
        note.Classes.Add("caption");

        // The hairline and note appear only while HasNote is true.
        var footer = new StackPanel { [!StackPanel.IsVisibleProperty] = new Binding("HasNote") };
        footer.Children.Add(hairline);
        footer.Children.Add(note);

        var body = new StackPanel();
        body.Children.Add(header);
        body.Children.Add(kinds);
        body.Children.Add(footer);

        var card = new Border
        {
            ClipToBounds = true,
            Child = body,
        };
        card.Classes.Add("card");
        return card;
    }
}
