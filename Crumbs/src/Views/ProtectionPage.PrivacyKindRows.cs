/*
 * Supplies the row and panel templates for a list of privacy rule items, built in code rather than
 * markup. Each row is a hairline divider over a three-column grid: a checkbox, a title with a
 * caption under it, and a status text on the right. The row reads its values only through bindings
 * to IsChecked, Label, Hint and Size on its DataContext. Both templates are static, so every page
 * instance shares them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    /// <summary>
    /// The lambda ignores the item it is given, so any item type that has the four bound properties
    /// renders.
    /// </summary>
    private static readonly IDataTemplate RuleRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildRuleRow());

    private static readonly ITemplate<Panel?> RulesPanelTemplate =
        new FuncTemplate<Panel?>(BuildRulesPanel);

    private static Control BuildRuleRow()
    {
        var root = new StackPanel();

        // A left margin of 62 matches the grid's left margin below, so the divider lines up with
        // the row content instead of the page edge.
        var divider = new Border
        {
            Margin = new Thickness(62, 0, 0, 0)
        };
        divider.Classes.Add("hairline");
        root.Children.Add(divider);

        // The two Auto columns take the natural width of the checkbox and the status text, and the
        // star column gives the text whatever width is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(62, 9, 18, 9)
        };
        root.Children.Add(grid);

        var checkBox = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // IsChecked binds two-way by default, so toggling writes IsChecked back to the item.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        grid.Children.Add(checkBox);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var title = new TextBlock
        {
            FontSize = 13
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        textPanel.Children.Add(title);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Hint"));
        description.Classes.Add("caption");
        textPanel.Children.Add(description);

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 2);
        // The binding has no converter or format, so Size appears as the item provides it.
        status.Bind(TextBlock.TextProperty, new Binding("Size"));
        status.Classes.Add("secondary");
        grid.Children.Add(status);

        return root;
    }

    private static Panel BuildRulesPanel()
    {
        // A new panel is built on each call, so each items host gets its own instance.
        return new StackPanel
        {
            Spacing = 10
        };
    }
}
