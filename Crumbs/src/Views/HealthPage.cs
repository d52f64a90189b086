/*
 * Builds the whole Health page as a control tree in code. InitializeComponent creates the one
 * named control first, then assembles a scrolling column of cards from static builder methods, and
 * last installs the name scope. Every changing value, visibility and command reaches the page
 * through bindings resolved against the inherited data context, so the view holds no state beyond
 * the BatteryPercent field. The builders create new controls on each call, apart from the battery
 * percentage control passed in. The shared helpers apply resources read once from the application,
 * and MaintenanceRow restyles the subtitle and button its callers hand in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.Theme;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Crumbs.Views;

public partial class HealthPage : UserControl
{
    /// <summary>
    /// The only named element on the page. It is created before the rest of the tree so that one
    /// instance can be registered under its name and also placed inside the battery ring by
    /// BuildDriveAndBattery. Its Value follows the BatteryPercent binding.
    /// </summary>
    private CountingText BatteryPercent;

    /// <summary>
    /// The order of steps matters. The field is built and registered first, then the content tree
    /// that embeds it is built, and only then is the scope attached to this control and completed.
    /// Each child of the page stack comes from its own builder, so cards can be reordered by moving
    /// entries in the Children list. The stack has margins of 30 px left and right, 50 px top and
    /// 28 px bottom, and MaxWidth stops it growing past 1320 px on wide windows.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BatteryPercent = new CountingText
        {
            Name = "BatteryPercent",
            [!CountingText.ValueProperty] = new Binding("BatteryPercent"),
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("BatteryPercent", BatteryPercent);

        Content = new ScrollViewer
        {
            Classes = { "page" },
            Content = new StackPanel
            {
                Spacing = 14,
                Margin = new Thickness(30, 50, 30, 28),
                MaxWidth = 1320,
                Children =
                {
                    BuildHeader(),
                    BuildWindowsCard(),
                    BuildDriveAndBattery(BatteryPercent),
                    BuildAppUpdateCard(),
                    new TextBlock { Classes = { "section" }, Text = "Maintenance" },
                    BuildMaintenanceCard(),
                },
            },
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The refresh button binds IsEnabled to the negation of HealthBusy, so it cannot be pressed
    /// again while a refresh is running.
    /// </summary>
    private static Control BuildHeader() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Margin = new Thickness(0, 0, 0, 6),
        Children =
        {
            new StackPanel
            {
                // Title and subtitle sit in the star column. The button takes the Auto column at
                // its natural width, flush right, and is held low by bottom alignment plus a 6 px
                // bottom margin.
                Spacing = 3,
                Children =
                {
                    WithDisplayFont(new TextBlock { Classes = { "title" }, Text = "Health" }),
                    new TextBlock { Classes = { "subtitle" }, Text = "Updates, drive and battery at a glance." },
                },
            },
            new Button
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "secondary", "small" },
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6),
                [!Button.CommandProperty] = new Binding("LoadHealthCommand"),
                [!Button.IsEnabledProperty] = new Binding("!HealthBusy"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new SymbolIcon { Symbol = Symbol.ArrowClockwise, FontSize = 13 },
                        new TextBlock { Text = "Check Again", FontSize = 12, FontWeight = FontWeight.Medium },
                    },
                },
            },
        },
    };

    /// <summary>
    /// The top row holds the logo, the bound status text and the action button, and a wrap panel of
    /// info chips sits below it. Nothing here keeps its own state: texts, visibility, brushes and
    /// the command all come from the data context, so the card changes only as those properties
    /// change.
    /// </summary>
    private static Control BuildWindowsCard() => new Border
    {
        Classes = { "card" },
        Padding = new Thickness(22),
        Child = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                new Grid
                {
                    // Logo and button take their natural widths in the Auto columns, and the text
                    // stack gets the remaining width with an 18 px margin on each side. The four
                    // status lines under the title each have their own visibility binding
                    // (CheckingWindows, HasWindowsUpdate, WindowsUpToDate,
                    // WindowsCheckUnavailable). The view does not make them exclusive, so which
                    // lines show together depends entirely on those properties.
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        BuildWindowsLogo(),
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(18, 0, 18, 0),
                            Spacing = 3,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                WithDisplayFont(new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("WindowsTitle"),
                                    FontSize = 22,
                                    FontWeight = FontWeight.SemiBold,
                                }),
                                new LoadingDots
                                {
                                    Text = "Checking for updates",
                                    FontSize = 13,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Text2Brush"),
                                    [!Visual.IsVisibleProperty] = new Binding("CheckingWindows"),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("WindowsUpdateText"),
                                    FontSize = 13,
                                    Classes = { "secondary" },
                                    [!Visual.IsVisibleProperty] = new Binding("HasWindowsUpdate"),
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 5,
                                    [!Visual.IsVisibleProperty] = new Binding("WindowsUpToDate"),
                                    Children =
                                    {
                                        new SymbolIcon
                                        {
                                            // Icon and label both take GoodBrush as a dynamic
                                            // resource, so they recolour together whenever that
                                            // resource changes, such as on a theme switch.
                                            Symbol = Symbol.CheckmarkCircle,
                                            IconVariant = IconVariant.Filled,
                                            FontSize = 14,
                                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("GoodBrush"),
                                        },
                                        new TextBlock
                                        {
                                            Text = "Up to date",
                                            FontSize = 13,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("GoodBrush"),
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    Text = "Crumbs couldn't check for updates. Windows Update can.",
                                    FontSize = 13,
                                    Classes = { "secondary" },
                                    [!Visual.IsVisibleProperty] = new Binding("WindowsCheckUnavailable"),
                                },
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "primary" },
                            [!Button.CommandProperty] = new Binding("OpenWindowsUpdateCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("ShowWindowsButton"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 7,
                                Children =
                                {
                                    new SymbolIcon { Symbol = Symbol.ArrowCircleDown, IconVariant = IconVariant.Filled, FontSize = 16 },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("WindowsButtonText"),
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 13.5,
                                    },
                                },
                            },
                        },
                    },
                },
                new WrapPanel
                {
                    ItemSpacing = 10,
                    LineSpacing = 8,
                    Children =
                    {
                        new Border
                        {
                            // Each chip hides itself when its bound string is null or empty, and
                            // the wrap panel closes the gap, so missing build, reliability or
                            // model data leaves no empty pill. The build and model chips use theme
                            // brushes. The reliability chip instead binds both its background and
                            // its text brush, so its colours come from the data context. The model
                            // chip is capped at 600 px, and longer text ends in an ellipsis.
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("SubtleFillColorSecondaryBrush"),
                            CornerRadius = new CornerRadius(20),
                            Padding = new Thickness(8, 3),
                            [!Visual.IsVisibleProperty] = new Binding("WindowsBuild") { Converter = StringConverters.IsNotNullOrEmpty },
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("WindowsBuild"),
                                FontSize = 11.5,
                                FontWeight = FontWeight.Medium,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextFillColorSecondaryBrush"),
                            },
                        },
                        new Border
                        {
                            CornerRadius = new CornerRadius(20),
                            Padding = new Thickness(8, 3),
                            [!Visual.IsVisibleProperty] = new Binding("ReliabilityText") { Converter = StringConverters.IsNotNullOrEmpty },
                            [!Border.BackgroundProperty] = new Binding("ReliabilityBackground"),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ReliabilityText"),
                                FontSize = 11.5,
                                FontWeight = FontWeight.Medium,
                                [!TextBlock.ForegroundProperty] = new Binding("ReliabilityBrush"),
                                [ToolTip.TipProperty] = "Windows' own reliability rating, from crashes and failed updates over recent weeks",
                            },
                        },
                        new Border
                        {
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("SubtleFillColorSecondaryBrush"),
                            CornerRadius = new CornerRadius(20),
                            Padding = new Thickness(8, 3),
                            [!Visual.IsVisibleProperty] = new Binding("Result.Snapshot.Model") { Converter = StringConverters.IsNotNullOrEmpty },
                            MaxWidth = 600,
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Result.Snapshot.Model"),
                                FontSize = 11.5,
                                FontWeight = FontWeight.Medium,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextFillColorSecondaryBrush"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Draws a round badge: a 60 px circle filled with a diagonal gradient, with a centred 2 by 2
    /// grid of white panes on top. The gradient stops are fixed colour values rather than theme
    /// resources, so the badge looks the same in every theme.
    /// </summary>
    private static Control BuildWindowsLogo()
    {
        // The relative points run from the top-left corner (0,0) to the bottom-right corner (1,1),
        // so the gradient follows the diagonal at whatever size the ellipse is laid out.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0xFF60A5FA), 0),
                new GradientStop(Color.FromUInt32(0xFF6366F1), 1),
            },
        };

        // The Panel draws its children on top of each other, so the ellipse fills the 60 by 60
        // square and the pane grid is drawn over it. The grid is 24 px square, which gives 12 px
        // cells. Each pane has a 1.5 px margin on its two inner edges, so each pane is 10.5 px
        // square and neighbouring panes are 3 px apart. UniformGrid fills row by row, which is why
        // the four margins run top-left, top-right, bottom-left, bottom-right.
        return new Panel
        {
            Width = 60,
            Height = 60,
            Children =
            {
                new Ellipse { Fill = gradient },
                new UniformGrid
                {
                    Rows = 2,
                    Columns = 2,
                    Width = 24,
                    Height = 24,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        LogoPane(new Thickness(0, 0, 1.5, 1.5)),
                        LogoPane(new Thickness(1.5, 0, 0, 1.5)),
                        LogoPane(new Thickness(0, 1.5, 1.5, 0)),
                        LogoPane(new Thickness(1.5, 1.5, 0, 0)),
                    },
                },
            },
        };
    }

    /// <summary>
    /// One white pane of the logo. A Border with no child stretches to fill its grid cell less the
    /// margin it is given, so its size comes entirely from the caller's Thickness.
    /// </summary>
    private static Border LogoPane(Thickness margin) => new Border
    {
        Background = Brushes.White,
        Margin = margin,
        CornerRadius = new CornerRadius(1),
    };

    /// <summary>
    /// The columns are two equal cards with a 14 px gutter, matching the page's 14 px row spacing.
    /// The drive card sits in column 0 and takes its span from DriveSpan. A span of 3 covers
    /// both cards and the gutter, which lets the drive card fill the row when the battery card is
    /// hidden by HasBattery.
    /// </summary>
    private static Control BuildDriveAndBattery(CountingText batteryPercent) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,14,*"),
        Children =
        {
            new Border
            {
                // Top alignment keeps each card at its own content height instead of stretching to
                // match the taller card beside it. The span binding replaces the default
                // single-column placement in column 0.
                Classes = { "card", "hover" },
                Padding = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Top,
                [!Grid.ColumnSpanProperty] = new Binding("DriveSpan"),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new Grid
                        {
                            // The ring panel keeps its fixed width in the Auto column. The title,
                            // status and drive name take the rest of the width, starting 16 px to
                            // the right of the ring.
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Panel
                                {
                                    // Ring and icon share this 74 px square, with the icon drawn
                                    // centred over the ring. The icon's brush binding is the same
                                    // DriveBrush used by the status text beside it.
                                    Width = 74,
                                    Height = 74,
                                    Children =
                                    {
                                        new GlowRing
                                        {
                                            // The ring's fraction comes from DriveLife and its two
                                            // colours from DriveColorA and DriveColorB. When
                                            // HasDrive is false, the detail rows and the disks
                                            // button below are hidden, but this header with its
                                            // ring, status and name stays visible.
                                            LineWidth = 9,
                                            [!GlowRing.FractionProperty] = new Binding("DriveLife"),
                                            [!GlowRing.ColorAProperty] = new Binding("DriveColorA"),
                                            [!GlowRing.ColorBProperty] = new Binding("DriveColorB"),
                                        },
                                        new SymbolIcon
                                        {
                                            Symbol = Symbol.HardDrive,
                                            IconVariant = IconVariant.Filled,
                                            FontSize = 24,
                                            [!TemplatedControl.ForegroundProperty] = new Binding("DriveBrush"),
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                    },
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Margin = new Thickness(16, 0, 0, 0),
                                    Spacing = 3,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock { Text = "Drive", FontSize = 13.5, FontWeight = FontWeight.SemiBold },
                                        WithDisplayFont(new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("DriveStatus"),
                                            FontSize = 22,
                                            FontWeight = FontWeight.SemiBold,
                                            [!TextBlock.ForegroundProperty] = new Binding("DriveBrush"),
                                        }),
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("DriveName"),
                                            FontSize = 11,
                                            Classes = { "secondary" },
                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                        },
                                    },
                                },
                            },
                        },
                        WithDetailRowTemplate(new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("DriveRows"),
                            [!Visual.IsVisibleProperty] = new Binding("HasDrive"),
                        }),
                        new Button
                        {
                            Classes = { "secondary", "small" },
                            Content = "Open Disks & Volumes",
                            [!Button.CommandProperty] = new Binding("OpenDisksCommand"),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!Visual.IsVisibleProperty] = new Binding("HasDrive"),
                            [ToolTip.TipProperty] = "Windows' own drive settings, with its health check",
                        },
                    },
                },
            },
            new Border
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "card", "hover" },
                Padding = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Top,
                [!Visual.IsVisibleProperty] = new Binding("HasBattery"),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new Grid
                        {
                            // Same layout as the drive header: a fixed ring in the Auto column,
                            // and title, condition and caption in the star column. The whole card
                            // is hidden when HasBattery is false, and then DriveSpan alone decides
                            // whether the drive card widens into the free column.
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Panel
                                {
                                    // Here the centre of the ring holds the CountingText passed in
                                    // rather than an icon. A control can have only one parent, so
                                    // that instance is placed here and nowhere else in the tree.
                                    Width = 74,
                                    Height = 74,
                                    Children =
                                    {
                                        new GlowRing
                                        {
                                            // Uses the same 9 px line as the drive ring, so the
                                            // two cards match. BatteryColorB is also bound to the
                                            // sparkline below, so the history line shares the
                                            // ring's second colour. The sparkline gets a capacity
                                            // of 12 and takes its values from BatteryHistory, and
                                            // the whole history block shows only while
                                            // HasBatteryReport is true.
                                            LineWidth = 9,
                                            [!GlowRing.FractionProperty] = new Binding("BatteryFraction"),
                                            [!GlowRing.ColorAProperty] = new Binding("BatteryColorA"),
                                            [!GlowRing.ColorBProperty] = new Binding("BatteryColorB"),
                                        },
                                        batteryPercent,
                                    },
                                },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Margin = new Thickness(16, 0, 0, 0),
                                    Spacing = 3,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock { Text = "Battery", FontSize = 13.5, FontWeight = FontWeight.SemiBold },
                                        WithDisplayFont(new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("BatteryCondition"),
                                            FontSize = 22,
                                            FontWeight = FontWeight.SemiBold,
                                            [!TextBlock.ForegroundProperty] = new Binding("BatteryBrush"),
                                        }),
                                        new TextBlock
                                        {
                                            Text = "Capacity compared with new",
                                            FontSize = 11,
                                            Classes = { "secondary" },
                                        },
                                    },
                                },
                            },
                        },
                        WithDetailRowTemplate(new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("BatteryRows"),
                        }),
                        new StackPanel
                        {
                            Spacing = 6,
                            [!Visual.IsVisibleProperty] = new Binding("HasBatteryReport"),
                            Children =
                            {
                                new Border { Classes = { "hairline" } },
                                new Sparkline
                                {
                                    Height = 40,
                                    Capacity = 12,
                                    [!Sparkline.ColorProperty] = new Binding("BatteryColorB"),
                                    [!Sparkline.ValuesProperty] = new Binding("BatteryHistory"),
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("BatteryReportText"),
                                    Classes = { "caption" },
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            [!Visual.IsVisibleProperty] = new Binding("ShowBatteryOffer"),
                            Children =
                            {
                                new Button
                                {
                                    // Within this panel the Pro tag shows whenever the panel does.
                                    // In maintenance rows it instead depends on IsLicensed.
                                    Classes = { "secondary", "small" },
                                    Content = "Battery report",
                                    [!Button.CommandProperty] = new Binding("SeeBatteryReportCommand"),
                                    [ToolTip.TipProperty] = "How the battery's capacity has changed since it was new",
                                },
                                new Border
                                {
                                    Classes = { "ProTag" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Child = new TextBlock { Text = "Pro" },
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// The subtitle is bound and carries every state (checking, up to date, updates waiting), so
    /// this one row serves them all with no layout switch here. Title, icon colour and button are
    /// those of the Apps page's app updates card.
    /// </summary>
    private static Control BuildAppUpdateCard() => new Border
    {
        Classes = { "card" },
        Padding = new Thickness(16, 14, 16, 14),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new IconTile
                {
                    // The tile size of 30 and the 14 px and 12 px text margins match those in
                    // MaintenanceRow, so this card lines up with the maintenance rows further down
                    // the page.
                    Symbol = "CloudArrowUp",
                    Color = T.Info,
                    Size = 30,
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(14, 0, 12, 0),
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Title and subtitle use the same rowTitle and rowSub classes as the
                            // maintenance rows. The Update all button has no IsEnabled binding, so
                            // whether it can be pressed follows only its bound command.
                            Classes = { "rowTitle" },
                            Text = "App updates",
                        },
                        new TextBlock
                        {
                            Classes = { "rowSub" },
                            [!TextBlock.TextProperty] = new Binding("AppUpdatesSubtitle"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "secondary", "small" },
                    Content = "Update all",
                    [!Button.CommandProperty] = new Binding("UpgradeAllCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        },
    };

    /// <summary>
    /// Four rows are stacked in one card, and only the first is built without a hairline, so
    /// dividers appear between rows but never above the first. The DNS and icon rows have fixed
    /// subtitles, while the thumbnail and hibernation rows bind theirs. The hibernation button also
    /// binds its content, so its label can change with state. ClipToBounds keeps the rows' drawing
    /// inside the card's bounds.
    /// </summary>
    private static Control BuildMaintenanceCard() => new Border
    {
        Classes = { "card" },
        ClipToBounds = true,
        Child = new StackPanel
        {
            Children =
            {
                MaintenanceRow(
                    "Globe",
                    "Flush DNS cache",
                    new TextBlock { Text = "Forgets the website addresses Windows has looked up, so a site that moved is found again." },
                    new Button { Content = "Flush", [!Button.CommandProperty] = new Binding("FlushDnsCommand") },
                    withHairline: false),
                MaintenanceRow(
                    "Image",
                    "Rebuild icon cache",
                    new TextBlock { Text = "Fixes blank or wrong icons on the desktop, taskbar and in folders." },
                    new Button { Content = "Rebuild", [!Button.CommandProperty] = new Binding("RefreshIconsCommand") },
                    withHairline: true),
                MaintenanceRow(
                    "ImageMultiple",
                    "Rebuild thumbnail cache",
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("ThumbnailText") },
                    new Button { Content = "Rebuild", [!Button.CommandProperty] = new Binding("RebuildThumbnailsCommand") },
                    withHairline: true),
                MaintenanceRow(
                    "Sleep",
                    "Hibernation file",
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("HibernationText") },
                    new Button
                    {
                        [!ContentControl.ContentProperty] = new Binding("HibernationButton"),
                        [!Button.CommandProperty] = new Binding("ToggleHibernationCommand"),
                    },
                    withHairline: true),
            },
        },
    };

    /// <summary>
    /// Builds one maintenance row as a vertical stack: an optional divider, then a three-column
    /// grid of icon tile, text and action. It changes the subtitle and button it is given instead
    /// of copying them, and then adds them to the tree, so every call needs its own fresh pair.
    /// </summary>
    private static Control MaintenanceRow(string symbol, string title, TextBlock subtitle, Button action, bool withHairline)
    {
        // Added alongside whatever classes the caller already set, so the caller's own classes are
        // kept.
        subtitle.Classes.Add("rowSub");
        // These are local values, which outrank style setters. Wrapping is forced on, and any
        // trimming a rowSub style might set is cancelled, so long descriptions wrap onto more
        // lines instead of ending in an ellipsis.
        subtitle.TextWrapping = TextWrapping.Wrap;
        subtitle.TextTrimming = TextTrimming.None;

        // Callers build the button without a grid column, so it is placed in the last Auto column
        // here. Without this it would sit in column 0, on top of the icon tile.
        Grid.SetColumn(action, 2);
        // Every action button gets the same small secondary look on top of its own classes. It is
        // centred vertically against the text, which may wrap to several lines.
        action.Classes.Add("secondary");
        action.Classes.Add("small");
        action.VerticalAlignment = VerticalAlignment.Center;

        var row = new StackPanel();
        // The divider is inset 60 px from the left: the grid's 16 px margin, the 30 px tile and
        // the text's 14 px left margin add up to 60, so the line starts where the title text
        // starts.
        if (withHairline)
            row.Children.Add(new Border { Classes = { "hairline" }, Margin = new Thickness(60, 0, 0, 0) });

        // The icon tile stays in the default column 0, the text goes in column 1 and the action in
        // column 2 as set above. The tile's Color is the same for every maintenance row and
        // differs from the one on the app updates tile.
        row.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 12, 16, 12),
            Children =
            {
                new IconTile { Symbol = symbol, Color = T.Neutral, Size = 30 },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(14, 0, 12, 0),
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new StackPanel
                        {
                            // The Pro tag binding to the negation of IsLicensed resolves against the
                            // inherited data context, the same one the action button's command
                            // uses.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Classes = { "rowTitle" }, Text = title },
                                new Border
                                {
                                    Classes = { "ProTag" },
                                    [!Visual.IsVisibleProperty] = new Binding("!IsLicensed"),
                                    Child = new TextBlock { Text = "Pro" },
                                },
                            },
                        },
                        subtitle,
                    },
                },
                action,
            },
        });

        return row;
    }

    /// <summary>
    /// Reads a resource from the application's resources once, at the moment a builder runs. Unlike
    /// the DynamicResourceExtension bindings elsewhere on the page, a value read here is not
    /// updated if the resource changes later. With no current application it yields null, and the
    /// helpers below apply a result only if it has the type they expect.
    /// </summary>
    private static object? StaticResource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Applies the display font to a heading only if the resource is found and is a FontFamily;
    /// otherwise the text keeps its inherited font. It returns the same instance so that it can
    /// wrap a TextBlock inline inside a collection initializer.
    /// </summary>
    private static TextBlock WithDisplayFont(TextBlock text)
    {
        if (StaticResource("DisplayFont") is FontFamily font)
            text.FontFamily = font;
        return text;
    }

    private static ItemsControl WithDetailRowTemplate(ItemsControl items)
    {
        // Without a matching IDataTemplate the ItemsControl keeps its default item display. Like
        // WithDisplayFont, it returns the same instance so it can be used inline.
        if (StaticResource("DetailRowTemplate") is IDataTemplate template)
            items.ItemTemplate = template;
        return items;
    }
}
