/*
 * Builds, in code rather than markup, the Avalonia controls for the card shown while an uninstall
 * runs. Every changing value comes from a binding resolved against the DataContext the card
 * inherits. BuildRunCard lays out a header, a list of steps and a footer, and renders each item of
 * Steps through BuildStepRow. Each step row in turn lists its leftovers with LeftoverRowTemplate.
 * The services argument is only passed from the card to the step rows, and neither method here
 * reads it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Crumbs.Controls;
using Crumbs.ViewModels;
using System;

namespace Crumbs.Views;

/// <summary>
/// Orchestration UI while an uninstall runs.
/// </summary>
public partial class UninstallerPage : UserControl
{
    private partial class RunTemplates
    {
        /// <summary>
        /// Card for the running uninstall: header with a stop button, the step list, and the finish row.
        /// </summary>
        public static object BuildRunCard(IServiceProvider services)
        {
            // ClipToBounds clips the children to the border's bounds, so rows and hairlines do not
            // draw past the card's edge.
            var card = new Border { ClipToBounds = true };
            card.Classes.Add("card");

            var body = new StackPanel();
            card.Child = body;

            // The star column takes whatever width the icon and Stop button leave, so a long title
            // trims with an ellipsis instead of pushing the button out.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(18, 16, 18, 16)
            };
            body.Children.Add(header);

            header.Children.Add(new IconTile
            {
                Symbol = "DeleteDismiss",
                Color = Crumbs.Theme.T.Accent,
                Size = 36
            });

            var titles = new StackPanel
            {
                Margin = new Thickness(14, 0, 14, 0),
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titles, 1);
            header.Children.Add(titles);

            var title = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // These bindings set no source, so they resolve against the inherited DataContext.
            // That object must expose Title, Subtitle, StopCommand, CanStop, Finished, Steps,
            // Footer, HasLeftovers, DoneCommand, RemoveCommand and CanRemove, or the bound values
            // stay unset.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            titles.Children.Add(title);

            var status = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            status.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            status.Classes.Add("secondary");
            titles.Children.Add(status);

            var stop = new Button();
            Grid.SetColumn(stop, 2);
            stop.Classes.Add("secondary");
            stop.Classes.Add("small");
            stop.Content = "Stop";
            stop.Bind(Button.CommandProperty, new Binding("StopCommand"));
            // The button is disabled whenever CanStop is false, on top of whatever the bound
            // command allows.
            stop.Bind(InputElement.IsEnabledProperty, new Binding("CanStop"));
            // The leading "!" inverts the boolean, so Stop shows only while Finished is false. The
            // footer below binds Finished directly, so the Stop button and the footer are never
            // visible at the same time.
            stop.Bind(Visual.IsVisibleProperty, new Binding("!Finished"));
            stop.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(stop, "Stops once the app being uninstalled now is done.");
            header.Children.Add(stop);

            var steps = new ItemsControl();
            steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
            // The template ignores the step and its namespace scope; every row comes from BuildStepRow,
            // and each row takes its step as DataContext.
            steps.ItemTemplate = new FuncDataTemplate<UninstallStep>((_, _) => (Control)BuildStepRow(services));
            body.Children.Add(steps);

            var footer = new StackPanel();
            // The whole footer, hairline included, stays collapsed until the run reports Finished.
            footer.Bind(Visual.IsVisibleProperty, new Binding("Finished"));
            body.Children.Add(footer);

            var hairline = new Border();
            hairline.Classes.Add("hairline");
            footer.Children.Add(hairline);

            // The summary fills the star column and the two buttons sit in Auto columns. When the
            // summary is hidden the star column remains, so Done stays pushed to the right.
            var finishRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(18, 12, 18, 12)
            };
            footer.Children.Add(finishRow);

            var summary = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            summary.Bind(TextBlock.TextProperty, new Binding("Footer"));
            // The summary and the Remove leftovers button both follow HasLeftovers. With no
            // leftovers only Done remains.
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasLeftovers"));
            finishRow.Children.Add(summary);

            var done = new Button();
            Grid.SetColumn(done, 1);
            done.Classes.Add("secondary");
            done.Classes.Add("small");
            done.Content = "Done";
            done.Bind(Button.CommandProperty, new Binding("DoneCommand"));
            done.VerticalAlignment = VerticalAlignment.Center;
            finishRow.Children.Add(done);

            var removeLeftovers = new Button();
            Grid.SetColumn(removeLeftovers, 2);
            removeLeftovers.Classes.Add("primary");
            removeLeftovers.Classes.Add("small");
            removeLeftovers.Content = "Remove leftovers";
            removeLeftovers.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            removeLeftovers.Bind(InputElement.IsEnabledProperty, new Binding("CanRemove"));
            removeLeftovers.Bind(Visual.IsVisibleProperty, new Binding("HasLeftovers"));
            // The left margin of 8 separates this button from Done when both are shown.
            removeLeftovers.Margin = new Thickness(8, 0, 0, 0);
            removeLeftovers.VerticalAlignment = VerticalAlignment.Center;
            finishRow.Children.Add(removeLeftovers);

            // The Border is returned as object, which is why the step template casts the row
            // builder's result to Control.
            return card;
        }

        /// <summary>
        /// Row for one app in the run: its icon, name and state, a bar while it works, and the
        /// leftovers found for it, each with its tick.
        /// </summary>
        public static object BuildStepRow(IServiceProvider services)
        {
            // The rows stack vertically: a hairline, the icon and text grid, then the leftover
            // list.
            var row = new StackPanel();

            // The hairline above each row divides it from the card header or from the previous
            // step.
            var hairline = new Border();
            hairline.Classes.Add("hairline");
            row.Children.Add(hairline);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(18, 10, 18, 10)
            };
            row.Children.Add(grid);

            // The indexer with "!" attaches a binding inside the object initializer, so the icon's
            // path follows each step's IconPath.
            grid.Children.Add(new AppIcon
            {
                [!AppIcon.PathProperty] = new Binding("IconPath"),
                Fallback = "Apps",
                Size = 32
            });

            var titles = new StackPanel
            {
                Margin = new Thickness(14, 0, 12, 0),
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titles, 1);
            grid.Children.Add(titles);

            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.Classes.Add("rowTitle");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            titles.Children.Add(name);

            // The state reads in its own colour: green once done, the caution colour when the
            // app is still installed.
            var state = new TextBlock { FontSize = 12 };
            state.Bind(TextBlock.TextProperty, new Binding("StateText"));
            state.Bind(TextBlock.ForegroundProperty, new Binding("StateBrush"));
            titles.Children.Add(state);

            // Shown only while this app is being closed, uninstalled or searched for leftovers.
            var working = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 90,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The progress bar sits in an Auto column, so when Working is false and it is hidden,
            // that column takes no width and the titles get the space.
            working.Bind(Visual.IsVisibleProperty, new Binding("Working"));
            Grid.SetColumn(working, 2);
            grid.Children.Add(working);

            // Each leftover item is rendered by the shared LeftoverRowTemplate. The bottom margin
            // of 8 spaces the list from the next step's hairline.
            var leftovers = new ItemsControl
            {
                ItemTemplate = LeftoverRowTemplate,
                Margin = new Thickness(0, 0, 0, 8)
            };
            leftovers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Leftovers"));
            // Hiding the list when the step has no leftovers also drops its bottom margin, so
            // steps without leftovers add no empty gap.
            leftovers.Bind(Visual.IsVisibleProperty, new Binding("HasLeftovers"));
            row.Children.Add(leftovers);

            // The row is returned as object; the step template in BuildRunCard casts it to
            // Control.
            return row;
        }
    }
}
