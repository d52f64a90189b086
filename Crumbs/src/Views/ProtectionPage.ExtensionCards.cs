/*
 * Builds, in code rather than XAML, the visual trees for one browser's extension card and for each
 * extension row listed inside it. BuildBrowserCard lays out a header with an app icon, the browser
 * name, a count and an open button, then an ItemsControl whose template calls BuildExtensionRow
 * once for each ExtensionRow item. All shown text, the icon path, the command and the button's
 * visibility come from bindings resolved against the data context. The same tree can therefore
 * serve any card, and it updates when the bound values change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Crumbs.Views;

public partial class ProtectionPage : UserControl
{
    private partial class ExtensionTemplates
    {
        /// <summary>
        /// Expects a data context with ExePath, Name, Count, OpenPage, CanOpen and Items (an ExtensionBrowserRow).
        /// </summary>
        public static object BuildBrowserCard(IServiceProvider serviceProvider)
        {
            // ClipToBounds keeps the header and rows inside the border's bounds, so row content
            // cannot paint past the card's edge. The header and the item list are stacked
            // vertically, and the list grows by one row per element in Items.
            return new Border
            {
                Classes = { "card" },
                ClipToBounds = true,
                Child = new StackPanel
                {
                    Children =
                    {
                        new Grid
                        {
                            // Icon, text, button: the star column takes the leftover width, so
                            // when CanOpen hides the button the text widens into its space.
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Margin = new Thickness(16, 14, 16, 14),
                            Children =
                            {
                                new AppIcon { [!AppIcon.PathProperty] = new Binding("ExePath"), Fallback = "Globe", Size = 32 },
                                new StackPanel
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Margin = new Thickness(14, 0, 12, 0),
                                    Spacing = 1,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock { Classes = { "rowTitle" }, [!TextBlock.TextProperty] = new Binding("Name") },
                                        new TextBlock { Classes = { "rowSub" }, [!TextBlock.TextProperty] = new Binding("Count") }
                                    }
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "secondary", "small" },
                                    Content = "Open extensions",
                                    [!Button.CommandProperty] = new Binding("OpenPage"),
                                    [!Visual.IsVisibleProperty] = new Binding("CanOpen"),
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
                            ItemTemplate = new FuncDataTemplate<ExtensionRow>((_, _) => (Control)BuildExtensionRow(serviceProvider))
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns a new control tree on every call. This matters because the FuncDataTemplate
        /// calls it once per item, and a control can have only one parent. Each row is a hairline
        /// separator above a three-column grid: an open icon, then the bound Name, then the bound
        /// Detail.
        /// </summary>
        public static object BuildExtensionRow(IServiceProvider serviceProvider)
        {
            // The icon is created as a variable before the tree is built because its Foreground
            // needs a resource binding, which cannot be set through the object initializer.
            var icon = new SymbolIcon
            {
                Symbol = Symbol.Open,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            // GetResourceObservable looks up the brush key from the icon's place in the logical
            // tree. The colour is therefore resolved once the row is attached, and it follows
            // theme changes instead of being fixed when the row is constructed.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextFillColorSecondaryBrush"));

            // The 62 left margin equals the header's 16 margin, 32 icon and 14 text gap (16 + 32 +
            // 14 = 62), so the hairline and each file row line up under the title text. The star
            // column lets a long name shrink to an ellipsis while the detail keeps its full width.
            return new StackPanel
            {
                Children =
                {
                    new Border { Classes = { "hairline" }, Margin = new Thickness(62, 0, 0, 0) },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Margin = new Thickness(62, 8, 18, 8),
                        Children =
                        {
                            icon,
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("Name"),
                                FontSize = 13,
                                Margin = new Thickness(10, 0, 8, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                [!TextBlock.TextProperty] = new Binding("Detail"),
                                Classes = { "caption" },
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                }
            };
        }
    }
}
