/*
 * Builds the Space page's visual tree in code rather than markup. InitializeComponent first adds
 * page-scoped styles, then stacks a header with a mode switcher, a scan-progress card, three mode
 * sections and a recycle button, and wraps them in a ScrollViewer. Everything that changes on
 * screen is driven by bindings to the DataContext's flags, texts, collections and commands. The
 * mode buttons send "0" to "2" to ShowSpaceViewCommand, and each section's IsVisible follows its
 * own flag. The only element kept in a field and registered by name is the browse table's Rows
 * list.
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
using Crumbs.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Crumbs.Views;

public partial class SpacePage : UserControl
{
    /// <summary>
    /// Assigned in BuildBrowseSection and registered as "Rows" in the page's name scope. It stays
    /// null until InitializeComponent has run.
    /// </summary>
    internal ItemsControl Rows = null!;

    /// <summary>
    /// The sections are built before SetNameScope and Complete because BuildBrowseSection registers
    /// "Rows" into the scope, and Complete marks the scope finished, so every name must be added
    /// first.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        AddStyles();

        var root = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(30, 50, 30, 28),
            MaxWidth = 1320
        };

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildScanCard());
        root.Children.Add(BuildBrowseSection(scope));
        root.Children.Add(BuildLargeOldSection());
        root.Children.Add(BuildDuplicatesSection());
        root.Children.Add(new Button
        {
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ContentControl.ContentProperty] = new Binding("SpaceSelectedText"),
            [!Button.CommandProperty] = new Binding("RecycleSpaceCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("CanRecycleSpace")
        });

        Content = new ScrollViewer
        {
            Classes = { "page" },
            Content = root
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The styles are added to this control's Styles, so their class selectors reach only this
    /// page's descendants. Every brush except the transparent one goes through Resource, so these
    /// colours follow theme changes at runtime. The selectors that end in
    /// Template().OfType&lt;ContentPresenter&gt;().Name("PART_ContentPresenter") target the
    /// presenter inside the button template, because that presenter paints the background; a setter
    /// on the Button itself would be covered up.
    /// </summary>
    private void AddStyles()
    {
        // A single immutable transparent brush is shared by every setter below that clears a
        // background.
        var transparent = new ImmutableSolidColorBrush(Colors.Transparent);

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("col"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // Crumb buttons have no border and 6 px of horizontal padding. BuildBrowseSection cancels
        // that padding with a -6 left margin on the crumb list.
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 3)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // The hover and pressed styles for crumbs change both the presenter background and the
        // text colour. The background goes on the template part and the text colour on descendant
        // TextBlocks, because those live on different elements.
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorTertiaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class(":pressed").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // Added after the hover and pressed rules, so when both match it wins: the current crumb
        // keeps primary, semibold text even while it is being pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("crumb").Class("current").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("spaceRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, transparent)
            }
        });
        // A whole row's Border gets the subtle hover fill. It returns to transparent once the
        // pointer leaves.
        Styles.Add(new Style(x => x.OfType<Border>().Class("spaceRow").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("openRow"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        // On hover, an openRow button's own presenter stays transparent, so it adds no fill of its
        // own. It shows a fill only while pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("openRow").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, transparent)
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("openRow").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorTertiaryBrush"))
            }
        });
        // A disabled openRow keeps a transparent background and primary text colour, so it does
        // not take on the theme's greyed disabled look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("openRow").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
    }

    /// <summary>
    /// Returns a markup extension rather than a brush. Used as a setter value or through the
    /// [!Property] indexer, it resolves the key as a dynamic resource and updates when the resource
    /// changes.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Static, so it uses no page state; the switcher and the Pro tag get their values through the
    /// inherited DataContext.
    /// </summary>
    private static Grid BuildHeader()
    {
        var title = new TextBlock { Classes = { "title" }, Text = "Space" };
        // The display font is read once, at build time. If there is no application, the key is
        // missing or the value is not a FontFamily, the title keeps whatever font the "title"
        // class supplies.
        if (Application.Current != null
            && Application.Current.TryFindResource("DisplayFont", out var font)
            && font is FontFamily family)
        {
            title.FontFamily = family;
        }

        var titles = new StackPanel { Spacing = 3 };
        titles.Children.Add(title);
        titles.Children.Add(new TextBlock
        {
            Classes = { "subtitle" },
            Text = "What's taking up space, and what you can move to the Recycle Bin.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 16, 0)
        });

        var duplicatesContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        duplicatesContent.Children.Add(new TextBlock
        {
            Text = "Duplicates",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The "!" in the binding negates IsLicensed, so the tag shows only while IsLicensed is false.
        duplicatesContent.Children.Add(new Border
        {
            Classes = { "ProTag" },
            [!Visual.IsVisibleProperty] = new Binding("!IsLicensed"),
            Child = new TextBlock { Text = "Pro" }
        });

        // The segment widths are fixed (90, 140, 110), so the switcher's total width does not
        // depend on the view model. The mode strings follow button order.
        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        modes.Children.Add(ModeButton(90, "Browse", "SpaceBrowsing", "0"));
        modes.Children.Add(ModeButton(140, "Large and old files", "SpaceLargeOld", "1"));
        modes.Children.Add(ModeButton(110, duplicatesContent, "SpaceDuplicates", "2"));

        // The switcher sits in the Auto column, bottom-aligned. A 2 px bottom margin lifts it
        // slightly from the header's bottom edge.
        var switcher = new Border
        {
            [Grid.ColumnProperty] = 1,
            [!Border.BackgroundProperty] = Resource("ControlAltFillColorSecondaryBrush"),
            [!Border.BorderBrushProperty] = Resource("ControlStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2),
            Child = modes
        };

        // "*,Auto" gives the titles all the width the switcher does not take. The subtitle wraps
        // inside that space and keeps 16 px clear of the switcher.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(titles);
        header.Children.Add(switcher);
        return header;
    }

    /// <summary>
    /// The mode argument goes to ShowSpaceViewCommand as a string, "0" to "2" in button order. The "on"
    /// class follows the bound flag, so the highlighted segment comes from the view model's state,
    /// not from the click.
    /// </summary>
    private static Button ModeButton(double width, object content, string flag, string mode)
    {
        var button = new Button
        {
            Width = width,
            Content = content,
            Classes = { "seg" },
            [!Button.CommandProperty] = new Binding("ShowSpaceViewCommand"),
            CommandParameter = mode
        };
        // The "on" class is added while the bound flag is true and removed when it is false. A
        // null anchor is passed because the binding resolves from the button's own DataContext.
        button.BindClass("on", new Binding(flag), null!);
        return button;
    }

    /// <summary>
    /// Shows scan progress while SpaceBusy is true, with the SpaceProgress text trimmed to one line
    /// so long paths do not grow the card.
    /// </summary>
    private static Border BuildScanCard()
    {
        var status = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        status.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SpaceProgress"),
            Classes = { "secondary" },
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The bar is always indeterminate, so no percentage is shown. The whole card is hidden
        // while SpaceBusy is false.
        status.Children.Add(new ProgressBar { IsIndeterminate = true });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(status);
        // Stop sits in the Auto column beside the status, with 16 px separating it from the text.
        // Whether it is enabled is left to CancelSpaceCommand's CanExecute.
        grid.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary", "small" },
            Content = "Stop",
            [!Button.CommandProperty] = new Binding("CancelSpaceCommand"),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16, 12, 16, 12),
            [!Visual.IsVisibleProperty] = new Binding("SpaceBusy"),
            Child = grid
        };
    }

    /// <summary>
    /// Builds the crumb bar with its actions, a summary line and the sortable-looking column header
    /// above the Rows table. The section is visible only while SpaceBrowsing is true.
    /// </summary>
    private StackPanel BuildBrowseSection(NameScope scope)
    {
        // The crumb and drive templates come from SpaceCrumbBar.axaml.
        var crumbBar = new SpaceCrumbBar();
        // The SpaceCrumbBar instance is used only as a source of its Crumbs and Drives panel and
        // item templates. It is never added to the tree, and each ItemsControl creates its own
        // panel and items from those templates.
        var crumbs = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("SpaceCrumbs"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-6, 0, 0, 0),
            ItemsPanel = crumbBar.Crumbs.ItemsPanel,
            ItemTemplate = crumbBar.Crumbs.ItemTemplate
        };

        var chooseFolder = new Button
        {
            Classes = { "secondary", "small" },
            Content = "Choose folder…"
        };
        // Choose folder is wired as a Click handler rather than a bound command, so the folder
        // pick runs in the page's code.
        chooseFolder.Click += ChooseFolder;

        var rescan = new Button
        {
            Classes = { "secondary", "small" },
            [!Button.CommandProperty] = new Binding("RescanSpaceCommand"),
            Content = new SymbolIcon { Symbol = Symbol.ArrowSync, FontSize = 13 }
        };
        ToolTip.SetTip(rescan, "Scan again");

        var actions = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        actions.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("SpaceDrives"),
            ItemsPanel = crumbBar.Drives.ItemsPanel,
            ItemTemplate = crumbBar.Drives.ItemTemplate
        });
        actions.Children.Add(chooseFolder);
        actions.Children.Add(rescan);

        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bar.Children.Add(crumbs);
        bar.Children.Add(actions);

        // Nine columns: 40 px, two star columns sharing width 2:1, then 90, 60, 90, 100, 30 and 44
        // px. At 1000 px wide, the fixed columns take 454 px and the remaining 546 split into 364
        // for Name and 182 for column 2. The row template must use the same definitions or the
        // headers will drift out of line.
        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,2*,*,90,60,90,100,30,44"),
            Margin = new Thickness(0, 10, 0, 8)
        };
        columns.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "col" },
            Text = "Name",
            Margin = new Thickness(8, 0, 0, 0)
        });
        columns.Children.Add(RightHeader("Size", 3));
        columns.Children.Add(RightHeader("Share", 4));
        columns.Children.Add(RightHeader("Files", 5));
        columns.Children.Add(RightHeader("Changed", 6));

        // The template ignores its item argument and builds a fresh row for each item; the row's
        // content binds through the DataContext the ItemsControl sets. The TranslateTransform
        // starts at zero offset, and moving it shifts the rows' rendering without a new layout
        // pass.
        Rows = new ItemsControl
        {
            Name = "Rows",
            [!ItemsControl.ItemsSourceProperty] = new Binding("SpaceRows"),
            RenderTransform = new TranslateTransform(),
            ItemTemplate = new FuncDataTemplate<SpaceRow>((_, _) => BuildSpaceRow())
        };
        // Registered under the same "Rows" name given to the control, so a lookup by name through
        // the page's scope finds this list.
        scope.Register("Rows", Rows);

        var table = new StackPanel();
        table.Children.Add(columns);
        table.Children.Add(Rows);

        var section = new StackPanel
        {
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("SpaceBrowsing")
        };
        section.Children.Add(bar);
        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SpaceSummary"),
            Classes = { "secondary" },
            Margin = new Thickness(1, 0, 0, 0)
        });
        // The table card shows only while SpaceRows has rows ("!!" turns the count into a bool),
        // so an empty folder shows just the summary.
        section.Children.Add(new Border
        {
            Classes = { "card" },
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("!!SpaceRows.Count"),
            Child = table
        });
        return section;
    }

    /// <summary>
    /// Right-aligned headers for the fixed-width columns 3 to 6, so each label ends at its column's
    /// right edge.
    /// </summary>
    private static TextBlock RightHeader(string text, int column) => new TextBlock
    {
        [Grid.ColumnProperty] = column,
        Classes = { "col" },
        Text = text,
        HorizontalAlignment = HorizontalAlignment.Right
    };

    /// <summary>
    /// Visible only while SpaceLargeOld is true. Inside it, the empty message and the list are
    /// toggled separately.
    /// </summary>
    private StackPanel BuildLargeOldSection()
    {
        var section = new StackPanel
        {
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("SpaceLargeOld")
        };
        section.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Files over 100 MB, or that haven't changed in a year, across your folders. Pick any you don't need."
        });
        // The empty message and the list each have their own visibility flag, NoLargeOld and
        // HasLargeOld.
        section.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(22),
            [!Visual.IsVisibleProperty] = new Binding("NoLargeOld"),
            Child = new TextBlock { Text = "Nothing large or old in your folders.", Classes = { "secondary" } }
        });
        // ClipToBounds keeps row hover fills inside the card's corners. Each item gets a row from
        // SpaceTemplates.BuildFileRow, called with a null argument.
        section.Children.Add(new Border
        {
            Classes = { "card" },
            ClipToBounds = true,
            [!Visual.IsVisibleProperty] = new Binding("HasLargeOld"),
            Child = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("LargeOldRows"),
                ItemTemplate = new FuncDataTemplate<SpaceFileRow>((_, _) => (Control)SpaceTemplates.BuildFileRow(null!))
            }
        });
        return section;
    }

    /// <summary>
    /// Visible only while SpaceDuplicates is true. The Find duplicates button stays in the intro
    /// whether or not a result exists, so a search can be run again.
    /// </summary>
    private StackPanel BuildDuplicatesSection()
    {
        var intro = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        intro.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Identical files over 1 MB in your folders, matched by content. The newest copy of each stays; the extra copies go to the Recycle Bin."
        });
        intro.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "primary" },
            Content = "Find duplicates",
            [!Button.CommandProperty] = new Binding("FindDuplicatesCommand"),
            Margin = new Thickness(16, 0, 0, 0)
        });

        var section = new StackPanel
        {
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("SpaceDuplicates")
        };
        section.Children.Add(intro);
        // The bold summary line appears only while HasDuplicates is true. It shows
        // DuplicatesSummary above the group cards.
        section.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DuplicatesSummary"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            [!Visual.IsVisibleProperty] = new Binding("HasDuplicates")
        });
        // The empty message depends only on NoDuplicates, separately from the summary line's
        // HasDuplicates.
        section.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(22),
            [!Visual.IsVisibleProperty] = new Binding("NoDuplicates"),
            Child = new TextBlock { Text = "No duplicate files found.", Classes = { "secondary" } }
        });
        // Groups are not wrapped in a shared card. Each item is a DuplicateGroupCard.
        section.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DuplicateRows"),
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)SpaceTemplates.BuildDuplicatesPanel(null!)),
            ItemTemplate = new FuncDataTemplate<DuplicateGroupRow>((_, _) => new DuplicateGroupCard())
        });
        return section;
    }
}
