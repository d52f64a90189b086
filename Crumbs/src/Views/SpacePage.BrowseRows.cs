/*
 * Builds, in code, one row of the space list: a hairline above a fixed-height nine-column grid.
 * Every value and command comes from bindings against the row's DataContext, so the static builder
 * keeps no state. The grid stacks its parts in layers. A full-width open button holds a second
 * grid with the same columns. Above it lie a transparent tooltip border, then the checkbox and the
 * reveal button, which sit on top because they are added last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Crumbs.Controls;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using System;

namespace Crumbs.Views;

public partial class SpacePage : UserControl
{
    /// <summary>
    /// Returns a new, unbound tree on each call. It shows values only once a DataContext with the
    /// bound members (Open, CanOpen, Name, IsPicked and the rest) is set on it or inherited.
    /// </summary>
    private static Control BuildSpaceRow()
    {
        var panel = new StackPanel();

        var hairline = new Border();
        hairline.Classes.Add("hairline");
        panel.Children.Add(hairline);

        var row = new Border();
        row.Classes.Add("spaceRow");
        panel.Children.Add(row);

        // The fixed columns total 454 px, and the two star columns split what remains 2:1. In a
        // 754 px row, for example, 300 px is left, giving the name 200 px and the meter column 100
        // px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,2*,*,90,60,90,100,30,44"),
            Height = 40
        };
        row.Child = grid;

        var openButton = new Button();
        // Spanning all nine columns makes the whole row one click target for Open. The
        // checkbox and reveal button are added later, so they draw over it and take their own
        // clicks.
        Grid.SetColumnSpan(openButton, 9);
        openButton.Classes.Add("plain");
        openButton.Classes.Add("openRow");
        openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        openButton.VerticalAlignment = VerticalAlignment.Stretch;
        openButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        openButton.Bind(Button.CommandProperty, new Binding("Open"));
        openButton.Bind(InputElement.IsEnabledProperty, new Binding("CanOpen"));
        grid.Children.Add(openButton);

        // This must keep the same column string as the outer grid, so its cells line up with the
        // checkbox in column 0 and the reveal button in column 8. It fills the row only because
        // the open button stretches its content.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,2*,*,90,60,90,100,30,44")
        };
        openButton.Content = content;

        // Auto gives the icon its own width and leaves the rest to the name, which trims with an
        // ellipsis instead of widening the column.
        var nameGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameGrid, 1);
        content.Children.Add(nameGrid);

        var kindIcon = new SymbolIcon();
        kindIcon.Bind(SymbolIcon.SymbolProperty, new Binding("Icon") { Converter = Conv.Symbol });
        kindIcon.FontSize = 16;
        nameGrid.Children.Add(kindIcon);

        var nameText = new TextBlock();
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.FontSize = 13;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.Margin = new Thickness(10, 0, 0, 0);
        nameGrid.Children.Add(nameText);

        var meter = new MeterBar();
        Grid.SetColumn(meter, 2);
        meter.Height = 6;
        meter.Margin = new Thickness(12, 0, 12, 0);
        // Caps the bar at 136 px so a wide star column doesn't stretch it across the whole cell.
        meter.MaxWidth = 136;
        meter.Bind(MeterBar.FractionProperty, new Binding("Fraction"));
        meter.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(meter);

        var sizeText = new TextBlock();
        Grid.SetColumn(sizeText, 3);
        sizeText.Bind(TextBlock.TextProperty, new Binding("Size"));
        sizeText.FontSize = 13;
        sizeText.HorizontalAlignment = HorizontalAlignment.Right;
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(sizeText);

        var shareText = new TextBlock();
        Grid.SetColumn(shareText, 4);
        shareText.Bind(TextBlock.TextProperty, new Binding("Share"));
        shareText.Classes.Add("col");
        shareText.HorizontalAlignment = HorizontalAlignment.Right;
        shareText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(shareText);

        var filesText = new TextBlock();
        Grid.SetColumn(filesText, 5);
        filesText.Bind(TextBlock.TextProperty, new Binding("Items"));
        filesText.Classes.Add("col");
        filesText.HorizontalAlignment = HorizontalAlignment.Right;
        filesText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(filesText);

        var modifiedText = new TextBlock();
        Grid.SetColumn(modifiedText, 6);
        modifiedText.Bind(TextBlock.TextProperty, new Binding("Modified"));
        modifiedText.Classes.Add("col");
        modifiedText.HorizontalAlignment = HorizontalAlignment.Right;
        modifiedText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(modifiedText);

        var chevron = new SymbolIcon();
        Grid.SetColumn(chevron, 7);
        chevron.Symbol = Symbol.ChevronRight;
        chevron.FontSize = 12;
        // A resource observable, unlike a one-time lookup, keeps the brush current when the
        // resource changes.
        chevron.Bind(TemplatedControl.ForegroundProperty, chevron.GetResourceObservable("TextFillColorSecondaryBrush"));
        chevron.HorizontalAlignment = HorizontalAlignment.Right;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.Bind(Visual.IsVisibleProperty, new Binding("CanOpen"));
        content.Children.Add(chevron);

        // No column is set, so this border lands in column 0. It is added before the checkbox,
        // which therefore draws over it and still takes clicks on its own box.
        var tipArea = new Border();
        // A transparent background, unlike no background, makes the border hit-testable. Column 0
        // then shows the pick tooltip, and clicks there go to the border instead of the open
        // button.
        tipArea.Background = Brushes.Transparent;
        tipArea.Bind(ToolTip.TipProperty, new Binding("PickTip"));
        grid.Children.Add(tipArea);

        var select = new CheckBox();
        select.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPicked"));
        select.Bind(InputElement.IsEnabledProperty, new Binding("CanPick"));
        select.Bind(ToolTip.TipProperty, new Binding("PickTip"));
        // Zeroing MinWidth and Padding lets the checkbox fit and centre inside the 40 px column.
        select.MinWidth = 0;
        select.Padding = new Thickness(0);
        select.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(select);

        var revealButton = new Button();
        Grid.SetColumn(revealButton, 8);
        revealButton.Classes.Add("subtle");
        // A 30 px square centred in the 44 px last column leaves 7 px on each side.
        revealButton.Width = 30;
        revealButton.Height = 30;
        revealButton.Padding = new Thickness(0);
        revealButton.Bind(Button.CommandProperty, new Binding("Reveal"));
        ToolTip.SetTip(revealButton, "Show in File Explorer");
        revealButton.HorizontalAlignment = HorizontalAlignment.Center;
        revealButton.Content = new SymbolIcon
        {
            Symbol = Symbol.FolderOpen,
            FontSize = 14
        };
        grid.Children.Add(revealButton);

        // Returning the panel rather than the row border keeps the hairline attached above each
        // row.
        return panel;
    }
}
