/*
 * Exposes one Finding's text, icon, colour and score penalty to the view, and runs the finding's
 * fix through AppModel.Perform when the Perform command fires.
 */
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Theme;
using System.Windows.Input;

namespace Crumbs.ViewModels;

/// <summary>One row in Overview's "Care" list.</summary>
public sealed class ActionRow(Finding f, AppModel m, bool divider)
{
	public string Title => f.Title;
	public string Subtitle => f.Subtitle;
	public string Icon => f.Icon;
	public Avalonia.Media.Color IconColor => T.FindingColor(f);
	public string FixLabel => f.FixLabel;
	public bool HasFix => f.FixLabel != null && f.Fix != null;
	public bool CanAct => m.CanAct;
	public bool Divider => divider;
	public int Penalty => f.ScorePenalty;
	/// <summary>
	/// Uses a true minus sign, so a penalty of 5 shows as "−5".
	/// </summary>
	public string PenaltyText => $"−{f.ScorePenalty}";
	public ICommand Perform { get; } = new RelayCommand(() =>
	{
		if (f.Fix != null) m.Perform(f.Fix);
	});
}
