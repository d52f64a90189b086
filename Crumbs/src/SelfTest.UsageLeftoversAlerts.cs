/*
 * Runs three self-checks against real registry keys and scratch folders. Usage writes ROT13-named
 * UserAssist counters under a throwaway HKCU key, then checks that AppUsage reads them and matches
 * them to a desktop app, a Store app and an unrelated app. Leftovers plants install, AppData,
 * shortcut and registry traces of a made-up app beside another app from the same vendor, and
 * checks that Find returns exactly the made-up app's traces. AlertCards drives the live pop-up
 * queue and swaps in its own Follow and Shown hooks, which the finally block restores. Each check
 * returns a one-line summary or throws through Ensure or Failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.Views;
using Microsoft.Win32;

namespace Crumbs;

static partial class SelfTest
{
	private sealed partial class TestStartupEntry
	{
		/// <summary>
		/// The Run value's name; the shared "CrumbsSelfTest-" prefix is what the clean-up looks for.
		/// </summary>
		readonly string name = "CrumbsSelfTest-" + Id;

		/// <summary>
		/// Removes the test value from both the Run key and the approved-run key; a missing key or
		/// value is ignored, so this can run more than once.
		/// </summary>
		internal void RemoveFromRun()
		{
			using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, true))
				run?.DeleteValue(name, false);
			using (RegistryKey? approved = Registry.CurrentUser.OpenSubKey(ApprovedRunKey, true))
				approved?.DeleteValue(name, false);
		}

		/// <summary>
		/// Throws unless exactly one scanned startup item carries the test label; SingleOrDefault
		/// also throws if the label appears twice.
		/// </summary>
		internal StartupItem Listed()
			=> Platform.Startup.Scan().SingleOrDefault(i => i.Label == name) ?? throw new Failed("the test entry isn't in the startup list");

		internal bool IsOther(StartupItem i) => i.Label != name;
	}

	static void DropTestKey(string testKey)
		=> Registry.CurrentUser.DeleteSubKeyTree(testKey, false);

	/// <summary>
	/// All values go under testKey rather than the real UserAssist key, so DropTestKey can clear
	/// the whole tree afterwards.
	/// </summary>
	static string Usage(string testKey)
	{
		string folder = Path.Combine(Root, "usage", "Test Usage App");
		string exe = Write(Path.Combine(folder, "TestUsageApp.exe"), 100);
		// The app is 40 days old and the Store app 3 days old, far enough apart that the tests
		// below can tell the two dates apart.
		DateTime opened = DateTime.Now.AddDays(-40);
		DateTime storeOpened = DateTime.Now.AddDays(-3);

		using (RegistryKey count = Registry.CurrentUser.CreateSubKey(testKey + @"\UserAssist\{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}\Count"))
		{
			// Value names are stored ROT13-encoded, so each name goes through AppUsage.Rot13
			// before it is written. The exe's value name is its full path.
			count.SetValue(AppUsage.Rot13(exe), UserAssistEntry(7, opened), RegistryValueKind.Binary);
			count.SetValue(AppUsage.Rot13("SelfTest.UsageApp_abcdefghijklm!App"), UserAssistEntry(2, storeOpened), RegistryValueKind.Binary);
			count.SetValue(AppUsage.Rot13("UEME_CTLSESSION"), new byte[1612], RegistryValueKind.Binary);
		}
		// This value names a shortcut, not an exe, and is five days older than the exe's record.
		using (RegistryKey shortcuts = Registry.CurrentUser.CreateSubKey(testKey + @"\UserAssist\{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}\Count"))
			shortcuts.SetValue(AppUsage.Rot13(@"{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}\Test Usage App.lnk"), UserAssistEntry(1, opened.AddDays(-5)), RegistryValueKind.Binary);

		using RegistryKey? userAssist = Registry.CurrentUser.OpenSubKey(testKey + @"\UserAssist");
		List<AppUsage.Record> records = AppUsage.Read(userAssist, Native.KnownFolder);
		Ensure(records.Count == 3, $"read {records.Count} records, expected 3 (Windows' own counter left out)");
		AppUsage.Runs runs = AppUsage.Runs.From(records, _ => null);

		var app = new InstalledApp { Name = "Test Usage App", Key = "test-usage", InstallLocation = folder };
		var store = new InstalledApp
		{
			Name = "Usage App", Key = "SelfTest.UsageApp_1.0.0.0_x64__abcdefghijklm",
			IsStore = true, PackageFamilyName = "SelfTest.UsageApp_abcdefghijklm",
		};
		var other = new InstalledApp { Name = "Something Else", Key = "other", InstallLocation = Path.Combine(Root, "usage", "Other") };

		// Both the exe record and the shortcut record can match this app. The test expects the
		// exe's date, which is the later of the two (opened versus opened minus 5 days), and
		// allows under one second of rounding.
		DateTime? lastUsed = runs.LastUsed(app, folder);
		Ensure(lastUsed is DateTime last && Math.Abs((last - opened).TotalSeconds) < 1,
			$"the app in its folder read as last opened {lastUsed}, expected {opened}");
		// The Store app has no folder and its Key differs from the record, so it can only match
		// through PackageFamilyName, the part of the record name before "!App".
		DateTime? storeUsed = runs.LastUsed(store, null);
		Ensure(storeUsed is DateTime storeLast && Math.Abs((storeLast - storeOpened).TotalSeconds) < 1, "the Store app wasn't matched by its ID");
		// The other app's folder has no records, so no date may come back.
		storeUsed = runs.LastUsed(other, other.InstallLocation);
		Ensure(!storeUsed.HasValue, "an app with no records was given a date");

		string expanded = AppUsage.Expand(@"{6D809377-6AF0-444B-8957-A3773F02200E}\Vendor\App.exe", Native.KnownFolder);
		Ensure(expanded == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Vendor\App.exe"),
			"the Program Files known folder expanded to " + expanded);
		// ROT13 is its own inverse, so applying it twice must give the input back; the fixed pair
		// also checks the direction of the shift.
		Ensure(AppUsage.Rot13(AppUsage.Rot13(exe)) == exe && AppUsage.Rot13("Notepad") == "Abgrcnq", "ROT13 doesn't read back");
		return "3 records decoded (ROT13 names, run counts, dates); the app in its folder, by shortcut name and the Store app matched; " +
			"Program Files' ID expanded; worded \"" + Fmt.LastOpened(lastUsed!.Value, DateTime.Now) + "\"";
	}

	static string Leftovers(string testKey)
	{
		// Every profile, system and program location points into the test tree, and the registry
		// root is testKey's Software subkey, so Find never looks at the real machine.
		var places = new LeftoverPlaces(
			Place(@"Users\Me"),
			Place(@"Users\Me\AppData\Local"),
			Place(@"Users\Me\AppData\Roaming"),
			Place(@"Users\Me\AppData\LocalLow"),
			Place("ProgramData"),
			[Place(@"Users\Me\AppData\Roaming\Microsoft\Windows\Start Menu\Programs")],
			Place("Windows"),
			[Place("Program Files")],
			[Place(@"Users\Me\Documents"), Place(@"Users\Me\Desktop")],
			testKey + @"\Software",
			[Place(@"Users\Me\Desktop"), Place(@"Users\Public\Desktop")]);

		string install = Place(@"Program Files\Leftover Vendor\Made Up App");
		Write(Path.Combine(install, "resources.pak"), 20000);
		string myAppData = Place(@"Users\Me\AppData\Roaming\Made Up App");
		Write(Path.Combine(myAppData, "settings.json"), 300);
		string otherAppData = Place(@"Users\Me\AppData\LocalLow\Leftover Vendor");
		Write(Path.Combine(otherAppData, "Made Up App", "cache.bin"), 500);
		// A sibling product's data sits in the same LocalLow vendor folder. That means the vendor
		// folder itself must not be offered, only the made-up app's subfolder inside it.
		Write(Path.Combine(otherAppData, "Other Tool", "prefs.bin"), 500); // someone else's folder

		string desktop = Path.Combine(places.Desktops[0], "Made Up App.lnk");
		string startMenu = Path.Combine(places.StartMenus[0], "Made Up App.lnk");
		string notes = Path.Combine(places.Desktops[0], "Notes.lnk");
		string ours = Write(Path.Combine(install, "Made Up App.exe"), 100);
		// Both shortcuts point at the exe while it exists, and the exe is then deleted so they
		// become broken. Notes points at the system's notepad.exe and stays working, so Find must
		// leave it out.
		Shortcut(desktop, ours);
		Shortcut(startMenu, ours);
		Shortcut(notes, Path.Combine(Environment.SystemDirectory, "notepad.exe"));
		File.Delete(ours); // now the made-up app's shortcuts point into the void

		// CreateSubKey returns a writable key, and the key is closed so the value is written
		// before Find reads the registry.
		RegistryKey key = Registry.CurrentUser.CreateSubKey(testKey + @"\Software\Made Up App")!;
		key.SetValue("Theme", "dark");
		key.Close();

		var app = new InstalledApp
		{
			Name = "Made Up App", Publisher = "Leftover Vendor", Key = "made-up",
			InstallLocation = install, UninstallString = "\"" + Path.Combine(install, "uninstall.exe") + "\"",
		};
		// Another product from the same maker keeps a folder in the same
		// vendor's folder, so neither of them may offer that folder.
		var other = new InstalledApp
		{
			Name = "Other Tool", Publisher = "Leftover Vendor", Key = "other-tool",
			InstallLocation = Place(@"Program Files\Leftover Vendor\Other Tool"),
		};
		List<Leftover> found = Crumbs.Platform.Leftovers.Find(app, [other], places, CancellationToken.None);
		var paths = found.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// The registry item is expected in the form HKCU\ followed by the subkey path. Comparison
		// ignores case because paths is a case-insensitive set.
		string[] expected = [install, myAppData, Path.Combine(otherAppData, "Made Up App"), desktop, startMenu,
			$@"HKCU\{testKey}\Software\Made Up App"];
		List<string> missing = expected.Where(e => !paths.Contains(e)).ToList();
		Ensure(missing.Count == 0, "not found: " + string.Join("; ", missing));

		// Items that are found but not expected make the test fail too. This catches the shared
		// vendor folder, the Other Tool folders and the working Notes shortcut.
		var stray = paths.Where(p => !expected.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
		Ensure(stray.Count == 0, "also offered what isn't the made-up app's: " + string.Join("; ", stray));

		// Only the Desktop shortcut's kind is checked, although the Start menu shortcut is broken
		// in the same way.
		var dead = found.Single(f => f.Path == desktop);
		Ensure(dead.Kind == LeftoverKind.BrokenShortcut, "the dead Desktop shortcut wasn't marked as one");
		Ensure(found.Single(f => f.Path == install).NeedsAdmin, "the install folder in Program Files didn't say it needs an administrator");

		// MayRemoveAsAdmin must allow the app's own install folder but refuse four things: the
		// Windows folder, a vendor folder that Other Tool still uses, a working shortcut, and
		// anything in the user profile.
		Ensure(Crumbs.Platform.Leftovers.MayRemoveAsAdmin(install, places, [other]), "the administrator check refused the made-up app's install folder");
		Ensure(!Crumbs.Platform.Leftovers.MayRemoveAsAdmin(places.Windows, places, [other]), "the administrator check allowed the Windows folder");
		Ensure(!Crumbs.Platform.Leftovers.MayRemoveAsAdmin(Path.Combine(Root, "places", @"Program Files\Leftover Vendor"), places, [other]), "the administrator check allowed the vendor folder another installed app still uses");
		Ensure(!Crumbs.Platform.Leftovers.MayRemoveAsAdmin(notes, places, [other]), "the administrator check allowed a shortcut that still works");
		Ensure(!Crumbs.Platform.Leftovers.MayRemoveAsAdmin(myAppData, places, [other]), "the administrator check allowed something in a user's profile");
		return $"{found.Count} found (install folder, AppData, its folder inside a shared vendor folder, Desktop and Start menu shortcuts, registry key); " +
			"the shared vendor folder, a working shortcut and another app's folder were left out, and the administrator check agrees";
	}

	static async Task<string> AlertCards()
	{
		// Standard Win32 message and return codes, used to ask the card's window how it answers a
		// mouse click.
		const uint WM_MOUSEACTIVATE = 0x21;
		const int WM_LBUTTONDOWN = 0x201;
		const int HTCLIENT = 1;
		const nint MA_NOACTIVATE = 3;

		var followed = new List<string>();
		int reported = 0;
		// Follow and Shown are shared statics. They are swapped or hooked here and always restored
		// in finally, even when a check throws.
		Action<string> oldFollow = Popups.Follow;
		Popups.Follow = followed.Add;
		Action<Alert> count = _ => reported++;
		Popups.Shown += count;
		var took = new List<string>();
		// Records a step name when the card became the foreground window after that step; took
		// must stay empty to the end.
		void tookKeyboard(AlertPopup card, string after)
		{
			if (card.TryGetPlatformHandle()?.Handle is nint handle && GetForegroundWindow() == handle)
				took.Add(after);
		}

		try
		{
			bool oneClosed;
			var first = new Alert(NoticeKind.WeeklySummary, "Crumbs self-test: first", "Two alerts at once show one after the other.", DateTime.Now, null);
			var second = new Alert(NoticeKind.DiskAlmostFull, "Crumbs self-test: second", "This one waited for the first to go.", DateTime.Now, null);
			Popups.Show(first);
			// The second alert is queued while the first is on screen, so the queue must hold it
			// back until the first closes.
			Popups.Show(second);
			await Task.Delay(1200);

			AlertPopup firstCard = Popups.Current ?? throw new Failed("the first alert didn't show");
			Ensure(firstCard.Heading.Text == first.Title, "the first card on screen says \"" + firstCard.Heading.Text + "\"");
			Ensure(OurVisibleWindows() == 1, $"{OurVisibleWindows()} pop-ups were on screen at once");
			nint window = firstCard.TryGetPlatformHandle()!.Handle;
			// The lParam carries the hit-test code in its low word and the mouse message in its
			// high word. A reply of MA_NOACTIVATE means a click leaves focus where it was.
			Ensure(SendMessage(window, WM_MOUSEACTIVATE, window, MakeLong(HTCLIENT, WM_LBUTTONDOWN)) == MA_NOACTIVATE, "a click would make it the active window");

			Click(firstCard, firstCard.More, 0.5);
			await Task.Delay(300);
			tookKeyboard(firstCard, "the ... button");
			Ensure(firstCard.MoreMenu.IsVisible, "the ... button didn't open its menu");

			// The flag is reset and hooked before the click, so only a close caused by Not now
			// sets it.
			oneClosed = false;
			firstCard.Closed += (_, _) => oneClosed = true;
			Click(firstCard, Button(firstCard, "Not now"), 0.85);
			await Task.Delay(1500);
			tookKeyboard(firstCard, "Not now");
			Ensure(oneClosed, $"Not now didn't close it (menu {(firstCard.MoreMenu.IsVisible ? "still open" : "closed by the press")}, card {(Popups.Current == firstCard ? "still the one on screen" : "replaced")})");
			// A second wait gives the queued alert time to take the first card's place.
			await Task.Delay(1500);

			AlertPopup secondCard = Popups.Current ?? throw new Failed("the second alert didn't follow");
			Ensure(secondCard.Heading.Text == second.Title, "the second card says \"" + secondCard.Heading.Text + "\"");
			Hover(secondCard, InputElement.PointerEnteredEvent);
			// The pointer stays on the card for 13.5 s, longer than the card's 12 s lifetime, so
			// the card is still showing only if hovering pauses its timer.
			await Task.Delay(13500);
			Ensure(Popups.Current == secondCard, "it hid itself while the pointer was on it");

			Hover(secondCard, InputElement.PointerExitedEvent);
			var watch = Stopwatch.StartNew();
			// Polls every 250 ms for up to 14 s. The later check allows the card to hide from 2.5
			// s onward, a margin below the 3 s it is expected to wait.
			while (Popups.Current == secondCard && watch.Elapsed < TimeSpan.FromSeconds(14))
				await Task.Delay(250);
			Ensure(Popups.Current != secondCard, "it didn't hide after the pointer left");
			Ensure(watch.Elapsed >= TimeSpan.FromSeconds(2.5), $"it hid {watch.Elapsed.TotalSeconds:0.0} s after the pointer left, before its 3 s");
			double hidAfter = watch.Elapsed.TotalSeconds;

			var open = new Alert(NoticeKind.LeftoversFound, "Crumbs self-test: open", "Open goes to the page this alert is about.", DateTime.Now, null);
			Popups.Show(open);
			await Task.Delay(1200);
			AlertPopup openCard = Popups.Current ?? throw new Failed("the third alert didn't show");
			Click(openCard, Button(openCard, "Open"), 0.5);
			await Task.Delay(800);
			tookKeyboard(openCard, "Open");

			// Open must pass the alert's OpenLink to Follow, which here collects into followed
			// instead of navigating.
			Ensure(followed.Contains(open.OpenLink), "Open sent " + (followed.Count == 0 ? "nothing" : string.Join(", ", followed)) + ", not " + open.OpenLink);
			Ensure(Popups.Current == null, "Open didn't close it");
			Ensure(took.Count == 0, "it took the keyboard after " + string.Join(", ", took));
			// Shown fires once per alert shown, so all three alerts must have been counted.
			Ensure(reported == 3, $"{reported} of 3 were handed to the tray's Recent list");
			return "two alerts showed one after the other; a click is refused activation; the ... menu opened and Not now closed the card, " +
				$"with the keyboard left where it was; it stayed past 12 s while the pointer was on it and hid {hidAfter:0} s after it left (the rest of its 12); " +
				"Open sent " + open.OpenLink + "; all 3 went to the tray's Recent list";
		}
		finally
		{
			Popups.Follow = oldFollow;
			Popups.Shown -= count;
			// Dismisses any card still on screen, so a failed run leaves no pop-up behind.
			Popups.Current?.Dismiss();
		}
	}

	/// <summary>
	/// The fields keep the Win32 BITMAPINFOHEADER order and sizes; structs default to sequential
	/// layout, so reordering them would change what is marshalled.
	/// </summary>
	private struct BITMAPINFOHEADER
	{
		public int biSize;
		public int biWidth;
		public int biHeight;
		public short biPlanes;
		public short biBitCount;
		public int biCompression;
		public int biSizeImage;
		public int biX;
		public int biY;
		public int biClrUsed;
		public int biClrImportant;
	}

	/// <summary>
	/// Callback shape for EnumWindows; returning false stops the enumeration.
	/// </summary>
	private delegate bool EnumWindowsProc(nint hwnd, nint param);

	/// <summary>
	/// Matches the Win32 RECT layout of four ints in left, top, right, bottom order.
	/// </summary>
	private struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}
}
