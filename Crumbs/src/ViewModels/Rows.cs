/*
 * Row view models turn a core object, or plain values, into display text, brushes and meter values
 * for several lists. Their commands pass the user's action straight back to the AppModel. Divider
 * flags come from the caller, and the records at the end are plain data rows.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Theme;
using System.Windows.Input;

namespace Crumbs.ViewModels;

public sealed class AppRow
{
	private Crumbs.Core.ProcessGroup group;
	private AppModel model;
	private ulong ram;
	private bool divider;
	public Crumbs.Core.ProcessGroup Group
	{
		get
		{
			return group;
		}
	}
	public string Name
	{
		get
		{
			return group.Name;
		}
	}
	public string ExePath
	{
		get
		{
			return group.ExePath;
		}
	}
	/// <summary>
	/// Returns an icon key: system groups get "Window", others "AppGeneric".
	/// </summary>
	public string Fallback
	{
		get
		{
			if (!group.IsSystem)
			{
				return "AppGeneric";
			}
			return "Window";
		}
	}
	public string? Subtitle
	{
		get
		{
			// Checks in order: a known note for this name, then "Part of Windows" for system
			// groups, then a process count only when the group has two or more. A single user
			// process yields null, which hides the line through HasSubtitle.
			string? note = Crumbs.Core.Notes.SystemNotes.GetValueOrDefault(group.Name);
			if (note != null)
			{
				return note;
			}
			if (!group.IsSystem)
			{
				if (group.Count <= 1)
				{
					return null;
				}
				return $"{group.Count} processes";
			}
			return "Part of Windows";
		}
	}
	public bool HasSubtitle
	{
		get
		{
			return Subtitle != null;
		}
	}
	public string Cpu
	{
		get
		{
			return $"{(int)Math.Round(group.Cpu)}%";
		}
	}
	public Avalonia.Media.IBrush CpuBrush
	{
		get
		{
			// Converts group.Cpu from percent to cores in use: 30% on an 8-core snapshot gives 2.4
			// cores, so the brush turns Accent. One core or less, or NaN, stays Text2.
			double cores = group.Cpu / 100.0 * model.Result.Snapshot.Cores;
			Avalonia.Media.Color color;
			if (!(cores > 1.0))
			{
				color = Crumbs.Theme.T.Text2;
			}
			else
			{
				color = Crumbs.Theme.T.Accent;
			}
			return new Avalonia.Media.SolidColorBrush(color, 1.0);
		}
	}
	public string Memory
	{
		get
		{
			return Crumbs.Core.Fmt.Bytes(group.MemoryBytes);
		}
	}
	private double Share
	{
		get
		{
			// Fraction of total RAM; Math.Max keeps a ram of 0 from dividing by zero.
			return (double)group.MemoryBytes / Math.Max(ram, 1UL);
		}
	}
	public double MeterFraction
	{
		get
		{
			// Scaled by four and capped, so a group using a quarter of RAM fills the meter; a 10%
			// share gives 0.4.
			return Math.Min(Share * 4.0, 1.0);
		}
	}
	public IReadOnlyList<Avalonia.Media.Color> MeterColors
	{
		get
		{
			// The colour scale reaches 1.0 at half of RAM, a slower rise than the meter fill.
			return Crumbs.Theme.T.UsageColors(Share * 2.0);
		}
	}
	public bool CanQuit
	{
		get
		{
			// Only non-system groups that have a window offer Quit.
			if (group.IsSystem)
			{
				return false;
			}
			return group.HasWindow;
		}
	}
	public bool Divider
	{
		get
		{
			return divider;
		}
	}
	public ICommand Quit { get; }
	public AppRow(Crumbs.Core.ProcessGroup g, AppModel m, ulong ram, bool divider)
	{
		group = g;
		model = m;
		this.ram = ram;
		this.divider = divider;
		Quit = new RelayCommand(delegate
		{
			model.Quit(group);
		});
	}
}
public sealed class StartupRow
{
	private Crumbs.Core.StartupItem item;
	private bool showDetail;
	private bool divider;
	public Crumbs.Core.StartupItem Item
	{
		get
		{
			return item;
		}
	}
	public string Name
	{
		get
		{
			return item.DisplayName;
		}
	}
	public string AppPath
	{
		get
		{
			return item.AppPath;
		}
	}
	public string Fallback
	{
		get
		{
			// A question-mark icon marks an entry whose target is gone.
			if (!item.TargetMissing)
			{
				return "Settings";
			}
			return "QuestionCircle";
		}
	}
	public string Caption
	{
		get
		{
			if (item.TargetMissing)
			{
				return "Broken: its app was deleted";
			}
			// Disabled entries read "Turned off" whatever their source; enabled scheduled tasks
			// get their own wording.
			string state = (item.Enabled ? ((item.Source != Crumbs.Core.StartupSource.ScheduledTask) ? "Starts when you log in" : "Starts when you log in (scheduled task)") : "Turned off");
			if (!showDetail)
			{
				return state;
			}
			// With showDetail the label is prefixed, so a label X gives "X · Turned off".
			return item.Label + " · " + state;
		}
	}
	public Avalonia.Media.IBrush CaptionBrush
	{
		get
		{
			Avalonia.Media.Color accent;
			if (!item.TargetMissing)
			{
				accent = Crumbs.Theme.T.Text2;
			}
			else
			{
				accent = Crumbs.Theme.T.Accent;
			}
			return new Avalonia.Media.SolidColorBrush(accent, 1.0);
		}
	}
	public bool ShowAtLogin
	{
		get
		{
			// Counts as starting at login only when enabled and its target still exists.
			if (item.Enabled)
			{
				return !item.TargetMissing;
			}
			return false;
		}
	}
	public bool NeedsAdmin
	{
		get
		{
			return item.NeedsAdmin;
		}
	}
	public string AdminTip
	{
		get
		{
			return "Changing this asks for permission (it applies to everyone who uses this PC)";
		}
	}
	public string ButtonLabel
	{
		get
		{
			// Matches what Act does: missing targets are removed, and others switch to the
			// opposite of their Enabled state.
			if (!item.TargetMissing)
			{
				if (!item.Enabled)
				{
					return "Enable";
				}
				return "Disable";
			}
			return "Remove";
		}
	}
	public bool Divider
	{
		get
		{
			return divider;
		}
	}
	public string Tip
	{
		get
		{
			// Prefers the full command and falls back to the label when Command is null.
			return item.Command ?? item.Label;
		}
	}
	public ICommand Act { get; }
	public StartupRow(Crumbs.Core.StartupItem item, AppModel m, bool showDetail, bool divider)
	{
		this.item = item;
		this.showDetail = showDetail;
		this.divider = divider;
		Act = new RelayCommand(delegate
		{
			// Reads the item's state at each click, so the same button removes a broken entry or
			// flips an existing one. RemoveStartup takes a collection, here of one.
			if (this.item.TargetMissing)
			{
				m.RemoveStartup([this.item]);
			}
			else
			{
				m.SetStartupEnabled(this.item, !this.item.Enabled);
			}
		});
	}
}
public sealed class UpdateRow
{
	private Crumbs.Core.AppUpdate update;
	private bool divider;
	public string Name
	{
		get
		{
			return update.Name;
		}
	}
	public string Source
	{
		get
		{
			// "winget" is spelled out; any other source string is shown unchanged.
			if (!(update.Source == "winget"))
			{
				return update.Source;
			}
			return "Windows Package Manager";
		}
	}
	public string Installed
	{
		get
		{
			return update.Installed;
		}
	}
	public string Latest
	{
		get
		{
			return update.Latest;
		}
	}
	public string ExePath
	{
		get
		{
			return update.ExePath;
		}
	}
	public bool Divider
	{
		get
		{
			return divider;
		}
	}
	public ICommand Update { get; }
	public UpdateRow(Crumbs.Core.AppUpdate u, AppModel m, bool divider)
	{
		update = u;
		this.divider = divider;
		Update = new RelayCommand(delegate
		{
			// Passes the whole update record to AppModel.UpgradeApp.
			m.UpgradeApp(update);
		});
	}
}

public sealed class OffenderRow
{
	private string name;
	private string kind;
	private int count;
	private bool isSystem;
	private double fraction;
	private bool divider;
	public string Name
	{
		get
		{
			return name;
		}
	}
	public string Subtitle
	{
		get
		{
			// System offenders show a fixed reassurance in place of their kind.
			if (!isSystem)
			{
				return kind;
			}
			return "Part of Windows. Usually harmless.";
		}
	}
	public bool IsSystem
	{
		get
		{
			return isSystem;
		}
	}
	public string Icon
	{
		get
		{
			if (!isSystem)
			{
				return "Fire";
			}
			return "Window";
		}
	}
	public Avalonia.Media.Color IconColor
	{
		get
		{
			if (!isSystem)
			{
				return Crumbs.Theme.T.Accent;
			}
			return Crumbs.Theme.T.Neutral;
		}
	}
	public double Fraction
	{
		get
		{
			return fraction;
		}
	}
	public IReadOnlyList<Avalonia.Media.Color> MeterColors
	{
		get
		{
			// The meter runs from light to full accent for apps, and from half-opacity to full
			// neutral for system entries.
			if (!isSystem)
			{
				return [Crumbs.Theme.T.AccentLight, Crumbs.Theme.T.Accent];
			}
			return [Crumbs.Theme.T.WithOpacity(Crumbs.Theme.T.Neutral, 0.5), Crumbs.Theme.T.Neutral];
		}
	}
	public string Count
	{
		get
		{
			// A count of 3 shows as "3×".
			return $"{count}×";
		}
	}
	public bool Divider
	{
		get
		{
			return divider;
		}
	}
	/// <summary>
	/// Takes the meter fraction ready-made; the row does no scaling of its own.
	/// </summary>
	public OffenderRow(string name, string kind, int count, bool isSystem, double fraction, bool divider)
	{
		this.name = name;
		this.kind = kind;
		this.count = count;
		this.isSystem = isSystem;
		this.fraction = fraction;
		this.divider = divider;
	}
}
public sealed record LegendRow(string Label, Avalonia.Media.Color Color, string Percent, string Bytes)
{
	public Avalonia.Media.IBrush Brush
	{
		get
		{
			return new Avalonia.Media.SolidColorBrush(Color, 1.0);
		}
	}
}
public sealed record InfoRow(string Label, string Value);
/// <summary>
/// The Quit command is supplied by the caller, not built here.
/// </summary>
public sealed record ProcessRow(string Name, string ExePath, string Value, bool CanQuit, ICommand Quit);
/// <summary>One of the History page's three counts: crashes, unexpected shutdowns, apps crashing.</summary>
public sealed record StatusCard(string Title, int Count, string Icon, string Caption);
/// <summary>One cleanup category in the Cleanup page's legend; Selected while any of its items is picked.</summary>
public sealed record CleanLegendRow(string Name, Avalonia.Media.Color Color, bool Selected, string Bytes);
/// <summary>A change against an older reading: the amount, whether the change is for the better, and whether it went up.</summary>
public sealed record Delta(string Amount, bool Good, bool Up);
