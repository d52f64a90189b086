using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Theme;

namespace Crumbs.ViewModels;

/// <summary>A cleanup category with its own check mark. A partly checked category shows as mixed.</summary>
public sealed class CategoryRow
{
	private readonly AppModel m;
	public CleanupCategory Category { get; }

	public CategoryRow(CleanupCategory c, AppModel m, bool expanded)
	{
		this.Category = c;
		this.m = m;
		Expanded = expanded;

		// The first item is taken as the largest, so items are expected largest first. An empty
		// category or a zero-byte first item gives 1, which avoids dividing by zero. Example: a
		// first item of 200 bytes and an item of 50 gives 0.25.
		double max = Math.Max(c.Items.FirstOrDefault()?.Bytes ?? 1, 1);
		Items = c.Items.Select(i => new CleanItemRow(i, m, Color, i.Bytes / max)).ToList();
		// State is read when the command runs. A fully checked category unchecks all its items; an
		// unchecked or mixed one checks them all.
		ToggleAll = new RelayCommand(() => m.Toggle(c.Items.Select(i => i.Id), State != CheckMark.States.On));
		Expand = new RelayCommand(() => m.ToggleExpandCommand.Execute(c.Id));
	}

	public string Id => Category.Id;
	public string Name => Category.Name;
	public string Icon => Category.Icon;
	public Avalonia.Media.Color Color => T.Category(Category.Id);
	public string Bytes => Fmt.Bytes(Category.Bytes);
	public bool Expanded { get; }
	public List<CleanItemRow> Items { get; }
	public ICommand Expand { get; }
	public ICommand ToggleAll { get; }

	public CheckMark.States State
	{
		get
		{
			int n = Category.Items.Count(i => m.SelectedClean.Contains(i.Id));
			// An empty category counts as Off, because the zero test comes first.
			return n == 0 ? CheckMark.States.Off : n == Category.Items.Count ? CheckMark.States.On : CheckMark.States.Mixed;
		}
	}

	// The apps that would have to close before the selected items of this category could be cleaned, sorted by name.
	private List<string> Closing => Category.Items
		.Where(i => m.SelectedClean.Contains(i.Id) && i.Owner != null)
		.Select(i => i.Owner!.Name).Distinct().Order().ToList();

	public bool ClosesApps => Closing.Count > 0;

	/// <summary>What this category is, unless it names an app that has to close for the clean to work.</summary>
	public string Summary => ClosesApps ? "Closes " + string.Join(", ", Closing) + " to clean" : Category.Summary;

	/// <summary>Highlighted when it would make Crumbs quit an app.</summary>
	public Avalonia.Media.IBrush SummaryBrush => new SolidColorBrush(ClosesApps ? T.Cool : T.Text2);
}
