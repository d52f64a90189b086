/*
 * Builds the controls for leftover rows and filter pills in code rather than markup, with every
 * shown value supplied by a binding instead of being set directly. LeftoverRowTemplate turns each
 * LeftoverRow into a checkbox, an icon, a name over a path, and a size. CreateFilterPill makes a
 * button whose text, count, command and highlight come from its data context. FilterPanelTemplate
 * lays the pills out in a WrapPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.ViewModels;
using FluentIcons.Avalonia;

namespace Crumbs.Views;

public partial class UninstallerPage : UserControl
{
    /// <summary>
    /// The factory runs once per displayed item, so each row gets its own controls while the
    /// template object is shared. Both lambda parameters are ignored because the bindings resolve
    /// against the row's DataContext.
    /// </summary>
    private static readonly IDataTemplate LeftoverRowTemplate = new FuncDataTemplate<LeftoverRow>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(64, 5, 18, 5),
        };

        var check = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // IsChecked binds two-way by default, so ticking writes back to IsChecked.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(LeftoverRow.IsChecked)));
        grid.Children.Add(check);

        var icon = new SymbolIcon
        {
            FontSize = 16,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 1);
        icon.Bind(SymbolIcon.SymbolProperty, new Binding(nameof(LeftoverRow.Icon)) { Converter = Conv.Symbol });
        // Taking the brush from a resource observable rather than a one-time lookup lets the icon
        // colour follow theme changes.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextFillColorSecondaryBrush"));
        grid.Children.Add(icon);

        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 8, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 2);

        var label = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(LeftoverRow.Name)));
        text.Children.Add(label);

        var path = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        path.Bind(TextBlock.TextProperty, new Binding(nameof(LeftoverRow.Detail)));
        path.Classes.Add("caption");
        // The tooltip repeats Detail so a path cut short by ellipsis can still be read in full.
        path.Bind(ToolTip.TipProperty, new Binding(nameof(LeftoverRow.Detail)));
        text.Children.Add(path);

        grid.Children.Add(text);

        var size = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(size, 3);
        size.Bind(TextBlock.TextProperty, new Binding(nameof(LeftoverRow.Size)));
        size.Classes.Add("secondary");
        grid.Children.Add(size);

        return grid;
    });

    /// <summary>
    /// A WrapPanel lets pills continue on the next line instead of overflowing sideways.
    /// </summary>
    private static readonly ITemplate<Panel?> FilterPanelTemplate = new FuncTemplate<Panel?>(() => new WrapPanel());

    private static Control CreateFilterPill()
    {
        var pill = new Button
        {
            Margin = new Thickness(0, 3, 8, 3),
        };
        pill.Classes.Add("pill");
        // The "on" class tracks On, so styles can mark the active filter.
        pill.BindClass("on", new Binding("On"), null!);
        // These bindings use plain strings, so the pill's DataContext must expose On, Pick, Label
        // and Count under those exact names. A misspelt name is not caught at compile time.
        pill.Bind(Button.CommandProperty, new Binding("Pick"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };

        var name = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(name);

        var count = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        count.Classes.Add("count");
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        content.Children.Add(count);

        pill.Content = content;
        return pill;
    }
}
