/*
 * Shows the space view, lets the user pick a folder to scan, and animates the Rows element
 * whenever the model's SpaceNode changes. While the page is attached to the visual tree, it
 * listens to the model's PropertyChanged and remembers the node on screen in shown. Detaching
 * stops listening. Each change walks Parent links to choose a direction: deeper slides in from the
 * right, up to an ancestor slides in from the left, and anything else fades. A newer slide cancels
 * the running one through the shared token source.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Crumbs.Controls;
using Crumbs.ViewModels;
using Crumbs.Core;

namespace Crumbs.Views;

public partial class SpacePage : UserControl
{
	/// <summary>
	/// Shared easing for every slide, so the rows decelerate as they settle.
	/// </summary>
	static readonly Easing Settle = new CubicEaseOut();

	AppModel? model;
	/// <summary>
	/// The node currently on screen, compared against the model to ignore repeat notifications and
	/// to choose the direction.
	/// </summary>
	SpaceNode? shown;

	/// <summary>
	/// Token source of the running animation, replaced on each slide so that only the latest one
	/// runs on.
	/// </summary>
	CancellationTokenSource? sliding;

	public SpacePage() => InitializeComponent();

	/// <summary>Picking a folder starts a scan of it through
	/// <see cref="AppModel.ScanSpace(string,bool)"/>.</summary>
	async void ChooseFolder(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage
			|| DataContext is not AppModel model)
			return;

		var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Choose a folder to look into",
			AllowMultiple = false,
		});

		// A cancelled picker yields no item, and a folder without a local path is skipped, so
		// neither starts a scan.
		if (picked.FirstOrDefault()?.TryGetLocalPath() is { } folder)
			await model.ScanSpace(folder, false);
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);

		if (DataContext is not AppModel model) return;
		this.model = model;
		// Seeding with the current node means a later notification for that same node is ignored.
		shown = model.SpaceNode;
		model.PropertyChanged += SpaceChanged;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		if (model is not null) model.PropertyChanged -= SpaceChanged;
		model = null;
	}

	void SpaceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(AppModel.SpaceNode)
			|| model?.SpaceNode is not { } node || node == shown) return;

		var was = shown;
		shown = node;

		// First open has nothing to slide from.
		if (was is null || Ticker.ReduceMotion || !IsEffectivelyVisible) return;

		// For example, moving from a to a/b/c finds a among c's parents and gives +1, moving back
		// gives -1, and moving to a sibling gives 0.
		Slide(Inside(node, was) ? 1 : Inside(was, node) ? -1 : 0);
	}

	/// <summary>Whether <paramref name="node"/> sits inside <paramref name="folder"/>.</summary>
	static bool Inside(SpaceNode node, SpaceNode folder)
	{
		// Only ancestors are checked, so a node never counts as inside itself.
		for (var parent = node.Parent; parent is not null; parent = parent.Parent)
			if (parent == folder) return true;

		return false;
	}

	/// <summary>Fade and slide from the direction it came: +1 from the right (going in), -1
	/// from the left (back up), 0 for a quick fade.</summary>
	async Task Slide(int from)
	{
		sliding?.Cancel();
		sliding = new CancellationTokenSource();
		CalmRenderTimer.Wake(400);

		var animation = new Animation
		{
			Duration = TimeSpan.FromMilliseconds(from == 0 ? 160 : 200),
			Easing = Settle,
			Children =
			{
				new KeyFrame { Cue = new Cue(0), Setters =
				{
					new Setter(OpacityProperty, 0d),
					new Setter(TranslateTransform.XProperty, 28d * from),
				} },
				new KeyFrame { Cue = new Cue(1), Setters =
				{
					new Setter(OpacityProperty, 1d),
					new Setter(TranslateTransform.XProperty, 0d),
				} },
			},
		};

		// At cue 0 the rows start at zero opacity, offset 28 units right when from is +1 or left
		// when it is -1, then ease to zero offset.
		await animation.RunAsync(Rows, sliding.Token);
	}
}
