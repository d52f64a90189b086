/*
 * Builds the Uninstaller page in code. Page-scoped styles come first, then a two-row grid: the
 * upper row scrolls the header, filters, run card, status text, installed-app list and leftovers
 * card, and the lower row holds a bulk-action bar. No Binding here names a source, so each
 * resolves against the DataContext it inherits: page-level names against the page's own
 * DataContext, and row names against each InstalledAppRow through its item container. Each
 * section's visibility comes from its own boolean property, so any mix of sections can show at
 * once. BuildAppRowItem is the item template that builds one row per InstalledRows entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Crumbs.Controls;
using Crumbs.ViewModels;
using FluentIcons.Avalonia;

namespace Crumbs.Views;

public partial class UninstallerPage : UserControl
{
    /// <summary>
    /// Builds the whole tree through the static builder, which adds styles, resources, content and
    /// bindings to this instance.
    /// </summary>
    private void InitializeComponent() => BuildLayout(this);

    /// <summary>
    /// Order matters in page.Styles: when two matching styles set the same property, Avalonia
    /// applies the one added later. The on, pointerover, pressed and focus-within styles therefore
    /// come after the base styles they override.
    /// </summary>
    private static void BuildLayout(UninstallerPage page)
    {
        // Base look of any Button with the pill class. DynamicResourceExtension values are looked
        // up at runtime and re-applied when theme resources change, so pills follow light and dark
        // switching.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill"))
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(15, 15, 15, 15)),
                new Setter(Layoutable.HeightProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 0, 13, 0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ControlFillColorDefaultBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ControlStrokeColorDefaultBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
            }
        });
        // Every TextBlock inside a pill gets the primary text brush unless a later style below
        // matches it more narrowly.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
            }
        });
        // A TextBlock with the count class inside a pill is dimmed to the secondary brush. Both
        // selectors match such a TextBlock, and this one wins because it is added after the
        // general rule.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Descendant().OfType<TextBlock>().Class("count"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")),
            }
        });
        // A pill that also carries the on class is filled and outlined with the accent brush.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("on"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
            }
        });
        // Targets the template's PART_ContentPresenter directly, so these setters win over any
        // hover setters that the button template's own styles apply to that presenter. A
        // Button-level Background setter would not reach it.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("on").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentFillColorSecondaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorSecondaryBrush")),
            }
        });
        // Added after the pointerover rule because a pressed button is also under the pointer, so
        // both match and the later pressed brushes must win.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("on").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentFillColorTertiaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("AccentFillColorTertiaryBrush")),
            }
        });
        // On an accent-filled pill, text switches to the on-accent brush to stay readable. Being
        // added later, it overrides the plain pill text rule.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("on").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnAccentFillColorPrimaryBrush")),
            }
        });
        // Count text on an active pill uses the secondary on-accent brush. It comes last among the
        // pill rules so it beats both the plain count rule and the on-pill text rule.
        page.Styles.Add(new Style(x => x.OfType<Button>().Class("pill").Class("on").Descendant().OfType<TextBlock>().Class("count"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnAccentFillColorSecondaryBrush")),
            }
        });
        // Rows get a non-null brush rather than none. A Border with no Background is not
        // hit-tested over its empty areas, so :pointerover would only fire over its children.
        page.Styles.Add(new Style(x => x.OfType<Border>().Class("appRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            }
        });
        // Hover highlight for an installed-app row, replacing the brush set just above.
        page.Styles.Add(new Style(x => x.OfType<Border>().Class("appRow").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SubtleFillColorSecondaryBrush")),
            }
        });
        // A row's rowAction button is hidden by default. The two rules below show it again, and
        // because they are added later they take precedence.
        page.Styles.Add(new Style(x => x.OfType<Border>().Class("appRow").Descendant().OfType<Button>().Class("rowAction"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
            }
        });
        // Shows the row's action button while the pointer is over the row.
        page.Styles.Add(new Style(x => x.OfType<Border>().Class("appRow").Class(":pointerover").Descendant().OfType<Button>().Class("rowAction"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            }
        });
        // A hidden button cannot take focus. This focus-within case is what lets Tab reach it:
        // focusing the row's checkbox first reveals the button, and the next Tab lands on it.
        page.Styles.Add(new Style(x => x.OfType<Border>().Class("appRow").Class(":focus-within").Descendant().OfType<Button>().Class("rowAction"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            }
        });

        ((ResourceDictionary)page.Resources).AddDeferred("LeftoverRowTemplate", _ => LeftoverRowTemplate);

        // The star row gives the scroll area all remaining height. The Auto row sizes to the bulk
        // bar and collapses to nothing while that bar is hidden.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        page.Content = root;

        // Only the upper row scrolls, so the bulk bar in row 1 stays fixed at the bottom while the
        // list scrolls.
        var scroll = new ScrollViewer();
        scroll.Classes.Add("page");
        root.Children.Add(scroll);

        // With MaxWidth 1320 and the default stretch alignment, the content column stops growing
        // on wide windows and is centred.
        var body = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(30, 50, 30, 28),
            MaxWidth = 1320,
        };
        scroll.Content = body;

        // Header: title, Pro tag, subtitle and search box
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
        };
        body.Children.Add(header);

        var headerText = new StackPanel { Spacing = 3 };
        header.Children.Add(headerText);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        headerText.Children.Add(titleRow);

        var title = new TextBlock { Text = "Uninstaller" };
        title.Classes.Add("title");
        // The page is not yet in a visual tree when this runs, so the page lookup sees only its
        // own resources; the application is tried next. If neither yields a FontFamily, the title
        // keeps whatever font its title class gives it.
        if ((page.TryFindResource("DisplayFont", out var displayFont)
             || (Application.Current?.TryFindResource("DisplayFont", out displayFont) ?? false))
            && displayFont is FontFamily family)
        {
            title.FontFamily = family;
        }
        titleRow.Children.Add(title);

        // Bound to the negation of IsLicensed, so the tag appears only for users who are not Pro.
        var titleProTag = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            Child = new TextBlock { Text = "Pro" },
            [!Visual.IsVisibleProperty] = new Binding("!IsLicensed"),
        };
        titleProTag.Classes.Add("ProTag");
        titleRow.Children.Add(titleProTag);

        var subtitle = new TextBlock { Text = "Remove apps and everything they leave behind." };
        subtitle.Classes.Add("subtitle");
        headerText.Children.Add(subtitle);

        var searchIcon = new SymbolIcon
        {
            Symbol = FluentIcons.Common.Symbol.Search,
            FontSize = 14,
            Margin = new Thickness(10, 0, 0, 0),
        };
        // Bound as a dynamic resource rather than set once, so the icon colour tracks theme
        // changes like the styles above.
        searchIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush"));

        // TextBox.Text binds two-way by default, so each edit writes straight back to
        // UninstallerSearch.
        var search = new TextBox
        {
            Watermark = "Search apps",
            Width = 260,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 2),
            InnerLeftContent = searchIcon,
            [!TextBox.TextProperty] = new Binding("UninstallerSearch"),
        };
        Grid.SetColumn(search, 1);
        header.Children.Add(search);

        // Filter pills and sort order
        var filterRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(filterRow);

        // One control per entry of UninstallerFilters. The item factory ignores its item argument,
        // so each pill gets its data from the DataContext its container receives.
        var pills = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = FilterPanelTemplate,
            ItemTemplate = new FuncDataTemplate<FilterPill>((_, _) => CreateFilterPill()),
            [!ItemsControl.ItemsSourceProperty] = new Binding("UninstallerFilters"),
        };
        filterRow.Children.Add(pills);

        var sortPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(sortPanel, 1);
        filterRow.Children.Add(sortPanel);

        var sortLabel = new TextBlock { Text = "Sort by", VerticalAlignment = VerticalAlignment.Center };
        sortLabel.Classes.Add("secondary");
        sortPanel.Children.Add(sortLabel);

        // SelectedIndex is bound straight to UninstallerSortIndex, so the item order below defines
        // its meaning: 0 Size, 1 Name, 2 Last used, 3 Installed. Reordering or inserting items
        // changes which sort an index selects.
        var sort = new ComboBox
        {
            MinWidth = 130,
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("UninstallerSortIndex"),
        };
        sort.Items.Add(new ComboBoxItem { Content = "Size" });
        sort.Items.Add(new ComboBoxItem { Content = "Name" });
        sort.Items.Add(new ComboBoxItem { Content = "Last used" });
        sort.Items.Add(new ComboBoxItem { Content = "Installed" });
        sortPanel.Children.Add(sort);

        // Running uninstall
        var run = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<UninstallRun>((_, _) => (Control)RunTemplates.BuildRunCard(null!)),
            [!ContentControl.ContentProperty] = new Binding("CurrentRun"),
            [!Visual.IsVisibleProperty] = new Binding("ShowUninstallRun"),
        };
        // The template ignores its item argument. When the presenter hosts the card, the card's
        // DataContext becomes the CurrentRun value, and its contents are resolved from there.
        body.Children.Add(run);

        // Shown only while UninstallerLoading is true; it sits in the same stack as the lists, so
        // hidden siblings take no space.
        var loading = new TextBlock
        {
            Text = "Reading the list of apps…",
            Margin = new Thickness(1, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("UninstallerLoading"),
        };
        loading.Classes.Add("secondary");
        body.Children.Add(loading);

        // Status message
        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("UninstallerEmpty"),
        };
        statusText.Classes.Add("secondary");

        // The message text and the card's visibility come from two separate properties, so
        // UninstallerEmpty can hold text while the card stays hidden.
        var statusCard = new Border
        {
            Padding = new Thickness(22, 22, 22, 22),
            Child = statusText,
            [!Visual.IsVisibleProperty] = new Binding("ShowUninstallerEmpty"),
        };
        statusCard.Classes.Add("card");
        body.Children.Add(statusCard);

        // Installed apps
        var appList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InstalledAppRow>((_, _) => BuildAppRowItem()),
            [!ItemsControl.ItemsSourceProperty] = new Binding("InstalledRows"),
        };

        // ClipToBounds keeps row hover backgrounds and dividers from painting outside the card.
        // The vertical padding leaves a little space above the first row and below the last.
        var appsCard = new Border
        {
            ClipToBounds = true,
            Padding = new Thickness(0, 4, 0, 4),
            Child = appList,
            [!Visual.IsVisibleProperty] = new Binding("ShowAppList"),
        };
        appsCard.Classes.Add("card");
        body.Children.Add(appsCard);

        // Leftovers of apps already removed
        var leftoversCard = new Border
        {
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("ShowLeftoverList"),
        };
        // This card is shown independently of the installed-app list, so both can appear together.
        leftoversCard.Classes.Add("card");
        body.Children.Add(leftoversCard);

        var leftovers = new StackPanel();
        leftoversCard.Child = leftovers;

        var leftoversHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(18, 16, 18, 16),
        };
        leftovers.Children.Add(leftoversHeader);

        // With no Grid.SetColumn call, the tile stays in column 0, the Auto column, and the text
        // takes the star column beside it.
        leftoversHeader.Children.Add(new IconTile
        {
            Symbol = "BoxDismiss",
            Color = Crumbs.Theme.T.Accent,
            Size = 36,
        });

        var leftoversText = new StackPanel
        {
            Margin = new Thickness(14, 0, 14, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(leftoversText, 1);
        leftoversHeader.Children.Add(leftoversText);

        leftoversText.Children.Add(new TextBlock
        {
            Text = "Left behind by apps that are gone",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        });

        // Wraps within the star column, so the header grows taller rather than wider on narrow
        // windows.
        var leftoversHint = new TextBlock
        {
            Text = "Removed in Settings, by their own uninstaller or some other way. Files go to the Recycle Bin; registry keys are backed up first.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        leftoversHint.Classes.Add("secondary");
        leftoversText.Children.Add(leftoversHint);

        // A new LeftoverGroupCard is created for each entry of LeftoverGroups and takes its data
        // from the container's DataContext.
        leftovers.Children.Add(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LeftoverGroup>((_, _) => new LeftoverGroupCard()),
            [!ItemsControl.ItemsSourceProperty] = new Binding("LeftoverGroups"),
        });

        // Separates the group list from the footer that holds the total and the remove button.
        var hairline = new Border();
        hairline.Classes.Add("hairline");
        leftovers.Children.Add(hairline);

        var leftoversFooter = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 12, 18, 12),
        };
        leftovers.Children.Add(leftoversFooter);

        // The footer text sits in the star column, so the remove button keeps its natural width at
        // the right.
        leftoversFooter.Children.Add(new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("LeftoverFooter"),
        });

        // Avalonia also disables a Button whose command cannot execute. The button is usable only
        // when both CanRemoveLeftovers and the command allow it.
        var clean = new Button
        {
            Content = "Remove leftovers",
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("RemoveLeftoversCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanRemoveLeftovers"),
        };
        clean.Classes.Add("primary");
        clean.Classes.Add("small");
        Grid.SetColumn(clean, 1);
        leftoversFooter.Children.Add(clean);

        // Bulk action bar
        var bulkBar = new Border
        {
            Margin = new Thickness(30, 0, 30, 18),
            MaxWidth = 1320,
            Padding = new Thickness(18, 10, 18, 10),
            [!Visual.IsVisibleProperty] = new Binding("ShowSelectionBar"),
        };
        // Its horizontal margin and MaxWidth match the scrolling body, so the bar lines up with
        // the content column above it.
        bulkBar.Classes.Add("card");
        Grid.SetRow(bulkBar, 1);
        root.Children.Add(bulkBar);

        // The star column lets the selection text take the free width, while the Pro tag, Clear
        // and remove buttons keep their natural widths on the right.
        var bulkGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        bulkBar.Child = bulkGrid;

        bulkGrid.Children.Add(new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("SelectionText"),
        });

        var bulkProTag = new Border
        {
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock { Text = "Pro" },
            [!Visual.IsVisibleProperty] = new Binding("!IsLicensed"),
        };
        bulkProTag.Classes.Add("ProTag");
        Grid.SetColumn(bulkProTag, 1);
        bulkGrid.Children.Add(bulkProTag);

        var clear = new Button
        {
            Content = "Clear",
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("ClearPickedCommand"),
        };
        // Clear goes in column 2, between the Pro tag and the main action.
        clear.Classes.Add("secondary");
        Grid.SetColumn(clear, 2);
        bulkGrid.Children.Add(clear);

        // The label is bound as well as the command, so the text on the main action comes from
        // UninstallPickedText.
        var removeSelected = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentControl.ContentProperty] = new Binding("UninstallPickedText"),
            [!Button.CommandProperty] = new Binding("UninstallPickedCommand"),
        };
        removeSelected.Classes.Add("primary");
        Grid.SetColumn(removeSelected, 3);
        bulkGrid.Children.Add(removeSelected);
    }

    /// <summary>
    /// One installed app: tick, icon, name and detail, size, and its own Uninstall button, which
    /// the appRow styles above show only on hover or keyboard focus.
    /// </summary>
    private static Control BuildAppRowItem()
    {
        // The appRow class on this Border is what every appRow selector in BuildLayout matches.
        // The hover background, divider-inset layout and action-button reveal all hang off it.
        var row = new Border();
        row.Classes.Add("appRow");

        var stack = new StackPanel();
        row.Child = stack;

        // The divider sits above every row but the first.
        var hairline = new Border
        {
            Margin = new Thickness(64, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("Divider"),
        };
        hairline.Classes.Add("hairline");
        stack.Children.Add(hairline);

        // Columns are tick, icon, text, size and action. Only the text column is star-sized, so
        // name and detail are the ones that shrink, and their ellipsis trimming takes effect.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(16, 8, 16, 8),
        };
        stack.Children.Add(grid);

        // Two-way by default, so ticking picks the app up through the row's IsChecked.
        grid.Children.Add(new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked"),
            [!InputElement.IsEnabledProperty] = new Binding("CanPick"),
        });

        // The icon path comes from IconPath on the row. Fallback and Size are set here once per
        // row.
        var icon = new AppIcon
        {
            Fallback = "Apps",
            Size = 32,
            Margin = new Thickness(10, 0, 0, 0),
            [!AppIcon.PathProperty] = new Binding("IconPath"),
        };
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);

        var text = new StackPanel
        {
            Margin = new Thickness(14, 0, 12, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        // Trimming works only because the star column caps this TextBlock's width. In an Auto
        // column it would simply grow.
        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
        name.Classes.Add("rowTitle");
        text.Children.Add(name);

        // The foreground is a local binding, which takes precedence over style setters, so
        // DetailBrush decides the colour even if a class style would set one.
        var detail = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Detail"),
            [!TextBlock.ForegroundProperty] = new Binding("DetailBrush"),
        };
        text.Children.Add(detail);

        // Sits in an Auto column just left of the action button. While the button is hidden, that
        // column has zero width and the size moves to the right edge.
        var size = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Size"),
        };
        size.Classes.Add("secondary");
        Grid.SetColumn(size, 3);
        grid.Children.Add(size);

        // Leave IsVisible unset here. A local value would override the appRow styles and break the
        // hover and focus reveal.
        var uninstall = new Button
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentControl.ContentProperty] = new Binding("ActionText"),
            [!Button.CommandProperty] = new Binding("Uninstall"),
            [!ToolTip.TipProperty] = new Binding("ActionTip"),
        };
        uninstall.Classes.Add("secondary");
        uninstall.Classes.Add("small");
        uninstall.Classes.Add("rowAction");
        Grid.SetColumn(uninstall, 4);
        grid.Children.Add(uninstall);

        // The Border is the template root, so the item container makes it the element carrying
        // this row's DataContext.
        return row;
    }
}
