using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.Theme;
using Microsoft.Win32;

namespace Crumbs.ViewModels;

public sealed partial class AppModel : ObservableObject
{
	// How long progress must run before we believe we're needed;
	// and how long we keep showing it once shown, so a two-second
	// cleanup doesn't flash.
	private long progressShownAt;
	private bool changingStartup;


	// click anything again mid-scan and it stacks. newest is what's showing.
	private int toastId;

	private bool replayingScore;
	/// <summary>
	/// Holds the retry that FixAll or Clean store before starting a rescan: either FixAll itself or
	/// a re-selection of the same files.
	/// </summary>
	private Action? afterScan;

	// --- inspector pane --------------------------------------


	// Settings lives beside the inspector, not after it, 
	// it is a window's options, not another step of cleaning, and it follows you

	// --- theme -----------------------------------------------

	private Page page;

	private Density density;
	private Style style = Crumbs.Theme.Style.Aero;

	// --- update ----------------------------------------------

	public const string WindowsUpdateUri = "ms-settings:windowsupdate";

	private List<Finding>? findingsCache;

	private (bool Enabled, long Size)? hibernation;

	private bool rangeChosen;

	private List<UsagePoint>? activityCache;


	private bool protectionLoading;

	private List<SecurityCheck>? security;

	private DateTime securityRead, speedRead;

	private BackupInfo? backup;

	private StartupSpeedInfo? speed;

	private BatteryReportInfo? batteryReport;

	public const string SupportUrl = "https://vendor-site.example/crumbs/#contact";

	private CancellationTokenSource spaceCancel;
	private bool spaceBusy;
	private SpaceNode spaceNode;
	private List<LargeOldFile> largeOld;
	private DuplicateResult duplicates;

	private DateTime tidyRead;

	private bool tidyLoading;

	private bool installedLoaded, installedLoading, installedForPage;

	private DateTime installedRead;

	private AppSizes.Cache sizeCache;

	private CancellationTokenSource measuring;

	private UninstallerMemory memory;

	private bool leftoversRestored, leftoversNoticed;

	private bool sizesSettling;


	// Run-leftover scan
	private UninstallRun uninstallRun;
	private bool startingUninstall;
	private TaskCompletionSource<bool> closeAnswer;
	private bool removingLeftovers;

	// --- clean -----------------------------------------------

	private bool ResultsOutOfDate => LastScan is not { } at || DateTime.Now - at > FreshFor;

	[RelayCommand]
	public void FixAll()
	{
		// Startup entries that point at a missing target and are user-scope count as fixable, so
		// Fix All can proceed even when there are no default cleanup items.
		var orphaned = Result.Startup.Where(s => s.TargetMissing && s.IsUserScope).ToList();

		// The nothing-to-do branch is skipped in demo mode, so the call falls through to Clean,
		// which shows the demo toast instead.
		if (!Demo.Active && !Result.DefaultItems.Any() && orphaned.Count == 0)
		{
			// Stale or still-running results are not trusted. The retry is queued, and a scan is
			// started only if none is running, so an active scan is not restarted.
			if (Scanning || ResultsOutOfDate)
			{
				afterScan = FixAll;
				Toast = "Checking again before cleaning…";
				if (!Scanning) Scan();
			}
			else Toast = Result.InUse.Any() ? "Nothing for Fix All right now: what's left belongs to open apps. Cleanup can close one and clean it." : "Nothing to fix right now.";
			return;
		}
		// FixAll is passed as the retry, so if a rescan is needed, the whole Fix All is recomputed
		// against fresh defaults instead of reusing the old picks.
		Clean(DefaultCleanIds, orphaned, FixAll);
	}

	// "Clean all" deletes what you picked, not the defaults
	[RelayCommand]
	private void CleanSelected()
	{
		Clean(SelectedClean.ToHashSet());
	}

	// From the closed-apps screen: all of this app's cleanup.
	public void CloseAndClean(InUseJunk junk)
	{
		Clean(junk.Items.Select(i => i.Id).ToHashSet());
	}

	public void Clean(HashSet<Guid> ids, IReadOnlyList<StartupItem>? startup = null, Action? again = null)
	{
		if (Demo.Active)
		{
			Toast = "Demo mode: nothing is cleaned.";
			return;
		}
		// The demo check comes first, so demo mode never asks for a license, and a clean already
		// in progress blocks a second one.
		if (IsCleaning || !RequireLicense()) return;

		// Ids that match no current cleanup item are dropped without notice. If nothing matches
		// and no startup entries were given, the call does nothing.
		var picked = Result.Cleanup.SelectMany(c => c.Items).Where(i => ids.Contains(i.Id)).ToList();
		if (picked.Count == 0 && (startup is null || startup.Count == 0)) return;

		if (Scanning || ResultsOutOfDate)
		{
			// Without a caller-supplied retry, the same files are found again by path after the
			// rescan, not by the old ids.
			afterScan = again ?? SameFiles(picked);
			Toast = "Checking again before cleaning…";
			Scan();
			return;
		}
		// The task is discarded, so failures must be caught inside RunClean.
		_ = RunClean(picked, startup ?? Array.Empty<StartupItem>());
	}

	private Action SameFiles(List<CleanItem> picked)
	{
		// Paths are compared case-insensitively, so C:\Temp\a.log matches c:\temp\A.LOG.
		var paths = picked.SelectMany(i => i.Paths).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Result is read when the action runs, which is after the rescan. Any new item sharing at
		// least one path with the old picks is selected.
		return () => Clean(Result.Cleanup.SelectMany(c => c.Items).Where(i => i.Paths.Any(paths.Contains)).Select(i => i.Id).ToHashSet());
	}

	private void SetPhase(CleanPhase p)
	{
		Phase = p;
		Refresh();
	}

	private async Task RunClean(List<CleanItem> items, IReadOnlyList<StartupItem> startup)
	{
		// The report exists before any step runs, so whatever CleanSteps recorded before a failure
		// is still shown.
		var report = new CleanReport();
		try
		{
			await CleanSteps(items, startup, report);
		}
		catch (Exception ex)
		{
			// On failure, the error is logged, the partial report is published, the phase is
			// marked done, and a rescan shows what actually remains.
			ErrorLog.Write(ex);
			Report = report;
			SetPhase(new CleanPhase.Done());
			Scan();
			ScheduleDismiss();
		}
	}
}
