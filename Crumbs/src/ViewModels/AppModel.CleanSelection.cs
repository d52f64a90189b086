/*
 * Holds two time spans, a list of property names built with nameof, and a check of whether a
 * cleanup item's Id is in the current selection.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>App state and commands.</summary>
public sealed partial class AppModel : ObservableObject
{
	public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

	public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

	/// <summary>
	/// Using nameof means renaming any listed property breaks the build instead of leaving a stale
	/// string.
	/// </summary>
	static readonly string[] SelectionProperties =
	[
		nameof(SelectedItems), nameof(SelectedCleanBytes), nameof(AppsToClose), nameof(CategoryRows),
		nameof(CleanupSlices), nameof(CleanupLegend),
		nameof(NothingSelected), nameof(SelectedBytesText), nameof(SelectedBytesValue),
		nameof(ClosesAndReopens), nameof(ShowClosesAndReopens), nameof(ShowTabsNote),
		nameof(CleanButtonText), nameof(CanClean),
	];

	/// <summary>
	/// Matching is by Id alone, so separate items that share an Id are all treated as selected.
	/// </summary>
	bool IsSelected(CleanItem i) => SelectedClean.Contains(i.Id);
}
