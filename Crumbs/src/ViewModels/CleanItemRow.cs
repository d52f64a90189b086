/*
 * Shows one CleanItem as a checkable row whose check state is read live from the AppModel's
 * SelectedClean set. The Toggle and Ignore commands send changes back to the model, so the row
 * keeps no selection of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Theme;

namespace Crumbs.ViewModels;

/// <summary>One cleanable path. Fraction is its size relative to the largest item in its category, shown as a small meter.</summary>
public sealed class CleanItemRow
{
	private CleanItem item;
	private AppModel m;
	private Avalonia.Media.Color color;
	private double fraction;

	public CleanItemRow(CleanItem item, AppModel m, Avalonia.Media.Color color, double fraction)
	{
		this.item = item;
		this.m = m;
		this.color = color;
		this.fraction = fraction;

		// Flips only this item: it selects the item when its id is absent from SelectedClean and
		// deselects it when present.
		Toggle = new RelayCommand(() => m.Toggle([item.Id], !m.SelectedClean.Contains(item.Id)));
		Ignore = new RelayCommand(() => m.IgnoreItem(item));
	}

	public string Name => item.Name;
	public string Bytes => Fmt.Bytes(item.Bytes);
	public double Fraction => fraction;
	public Avalonia.Media.Color Color => color;
	/// <summary>
	/// The meter runs from the category colour at 60% opacity to the full colour.
	/// </summary>
	public IReadOnlyList<Avalonia.Media.Color> MeterColors => [T.WithOpacity(color, 0.6), color];
	public CheckMark.States State => m.SelectedClean.Contains(item.Id) ? CheckMark.States.On : CheckMark.States.Off;

	/// <summary>Goes to the Recycle Bin, so cleaning it is reversible.</summary>
	public bool ToRecycleBin => item.Removal == Removal.Recycle;

	public bool HasOwner => item.Owner != null;
	public string? OwnerPath => item.Owner?.ExePath;
	public string OwnerTip => item.Owner is { } o ? o.Name + " is open. Crumbs closes it while cleaning and reopens it after." : "";

	/// <summary>
	/// Lists at most six paths; with 9 paths the first six are followed by "… and 3 more".
	/// </summary>
	public string Path => string.Join("\n", item.Paths.Take(6)) + (item.Paths.Count > 6 ? $"\n… and {item.Paths.Count - 6} more" : "");
	public ICommand Toggle { get; }
	public ICommand Ignore { get; }
}
