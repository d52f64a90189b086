/*
 * View-model rows for the cleanup, notice, browser privacy, security check and sensor access
 * screens, each wrapping one Core value and mostly turning it into display text on every read.
 * Actions go back to AppModel: InUseRow calls CloseAndClean, PrivacyRow calls ClearPrivacy, and
 * NoticeRow writes Settings and saves them at once. PrivacyKindRow reports its checkbox changes to
 * its parent PrivacyRow, which then raises change events for its Clear label and enabled state.
 * InUseRow, RecentAlert, SecurityRow, CapabilityRow and AccessAppRow raise no change events, so
 * their computed text is only as fresh as the last read.
 */
using System.Collections.Generic;

namespace Crumbs.ViewModels;

// One phase of a cleanup.
public abstract record CleanPhase {

    // Apps that are being closed so their files can be cleaned.
    public sealed record ClosingApps(IReadOnlyList<Crumbs.Core.OwnerApp> Apps) : CleanPhase;

    // Freeing space now.
    public sealed record Cleaning(double Progress, string Current) : CleanPhase;

    // Clean is done; only the work of opening the apps again remains.
    public sealed record Reopening(IReadOnlyList<Crumbs.Core.OwnerApp> Apps) : CleanPhase;

    /// <summary>
    /// Has no fields, so any two Done values compare equal under record equality.
    /// </summary>
    public sealed record Done : CleanPhase;
}

// One app the cleanup will run into, and the cleanup it would unblock.
public sealed class InUseRow {
    private readonly Crumbs.Core.InUseJunk Junk;
    private readonly AppModel M;
    private readonly bool Div;
    public InUseRow(Crumbs.Core.InUseJunk junk, AppModel m, bool divider) { Junk = junk; M = m; Div = divider;
        // The command has no can-execute check; gating the button is left to CanAct.
        Clean = new CommunityToolkit.Mvvm.Input.RelayCommand(() => M.CloseAndClean(Junk)); }

    public string Name => Junk.Owner.Name;
    public string ExePath => Junk.Owner.ExePath;
    public string Subtitle => "Open now, so Fix All leaves its " + Crumbs.Core.Fmt.Bytes(Junk.Bytes) +
        " alone. It opens again after cleaning.";
    public string ActionText => "Close " + Junk.Owner.Name + " and clean " + Crumbs.Core.Fmt.Bytes(Junk.Bytes);
    public bool Divider => Div;
    /// <summary>
    /// Read from the model on each get, but this row raises no change event of its own when it
    /// changes.
    /// </summary>
    public bool CanAct => M.CanAct;
    public System.Windows.Input.ICommand Clean { get; }
}

// A recent toast and when it was shown.
public sealed class RecentAlert {
    private readonly Crumbs.Notify.Alert A;
    private readonly System.DateTime Shown;
    public RecentAlert(Crumbs.Notify.Alert alert, System.DateTime shown) { A = alert; Shown = shown; }
    public string Title => A.Title;
    public string? Link => A.OpenLink;
    public string When {
        get {
            // Age is taken from the clock at each read. Under a minute gives "Just now", under an
            // hour gives a duration with "ago", then the clock time if it was today, "Yesterday"
            // for the calendar day before, else a short date. A Shown in the future has negative
            // age and reads as "Just now".
            var age = System.DateTime.Now - Shown;
            if (age.TotalMinutes < 1) return "Just now";
            if (age.TotalHours < 1) return Crumbs.Core.Fmt.Duration(age) + " ago";
            if (Shown.Date == System.DateTime.Today) return Crumbs.Core.Fmt.Time(Shown);
            if (Shown.Date == System.DateTime.Today.AddDays(-1)) return "Yesterday";
            return Crumbs.Core.Fmt.ShortDate(Shown);
        }
    }
}

// One notice setting, with its threshold where it has one.
public sealed class NoticeRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    private readonly Crumbs.Core.NoticeInfo I;
    private readonly AppModel M;
    public NoticeRow(Crumbs.Core.NoticeInfo info, AppModel m) { I = info; M = m; }
    public Crumbs.Core.NoticeInfo Info => I;
    public string Title => I.Title;
    /// <summary>
    /// Only notices with a unit get their threshold appended.
    /// </summary>
    public string Description => I.ThresholdUnit == null ? I.Description : I.Description + " " + ThresholdText;
    public bool ShowProTag => I.Pro && !M.IsLicensed;
    public bool Enabled => M.NotificationsOn;

    public bool IsOn {
        // A pro notice reads as off while unlicensed, whatever is stored.
        get => M.Settings.Notices.IsOn(I.Kind) && (!I.Pro || M.IsLicensed);
        set {
            // If licensing is refused, nothing is stored, and the change event makes the bound
            // toggle read IsOn again and flip back. Turning a notice off never asks for a license.
            if (value && I.Pro && !M.RequireLicense()) { OnPropertyChanged(nameof(IsOn)); return; }
            M.Settings.Notices.Kinds[I.Kind] = value;
            M.Settings.Save();
            OnPropertyChanged(nameof(IsOn));
        }
    }

    public bool HasThreshold => I.ThresholdUnit != null;
    /// <summary>
    /// Any unit other than "GB", null included, divides by MB.
    /// </summary>
    private long Unit => I.ThresholdUnit == "GB" ? Crumbs.Core.Notices.GB : Crumbs.Core.Notices.MB;
    /// <summary>
    /// With "0.#", a threshold of 1.0 shows as "1" and 2.5 as "2.5".
    /// </summary>
    private string ThresholdText => Threshold.ToString("0.#") + " " + I.ThresholdUnit;
    public double Threshold {
        // Stored as a long in base units and shown in the notice's unit, so a stored value of 3 ×
        // Notices.GB reads as 3 for a "GB" notice.
        get => (double)M.Settings.Notices.Threshold(I.Kind) / Unit;
        set {
            // NaN, zero and negative input is dropped without a change event, so the setting keeps
            // its old value.
            if (double.IsNaN(value) || value <= 0) return;
            // The product is cut to a whole long before saving. Description is raised too, because
            // it embeds ThresholdText.
            M.Settings.Notices.Thresholds[I.Kind] = (long)(value * Unit);
            M.Settings.Save();
            OnPropertyChanged(nameof(Threshold));
            OnPropertyChanged(nameof(Description));
        }
    }
}

// One browser and its history: one checkbox per thing that can be forgotten,
// and what clearing them looks like.
public sealed class PrivacyRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    private readonly Crumbs.Core.BrowserPrivacy b;
    private readonly AppModel m;

    public PrivacyRow(Crumbs.Core.BrowserPrivacy browser, AppModel model) {
        b = browser;
        m = model;
        // Rows follow the PrivacyKind ordering. Only Cache starts checked, and each row gets this
        // parent so it can report its checkbox changes.
        Kinds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Order(b.Items.Keys),
            k => new PrivacyKindRow(k, b.Items[k], k == Crumbs.Core.PrivacyKind.Cache, this)));
        // The checked kinds are gathered when the command runs, not when it is built.
        Clear = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            m.ClearPrivacy(b, new System.Collections.Generic.HashSet<Crumbs.Core.PrivacyKind>(System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Kinds, k => k.IsChecked), k => k.Kind)))));
    }

    public string Browser => b.Browser;
    public string? ExePath => b.Owner?.ExePath;
    /// <summary>
    /// A null Owner is taken to mean the browser isn't running.
    /// </summary>
    public string Status => b.Owner == null ? "Closed." : "Open: it closes while clearing and reopens with your tabs.";
    public string? Note => b.HistoryNote;
    public bool HasNote => b.HistoryNote != null;
    public System.Collections.Generic.List<PrivacyKindRow> Kinds { get; }
    public System.Windows.Input.ICommand Clear { get; }

    public string ClearText {
        get {
            // Adds up the bytes of the checked kinds only. If nothing is checked, or the checked
            // kinds total 0 bytes, the label is just "Clear".
            var bytes = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(Kinds, k => k.IsChecked), k => k.Bytes);
            return bytes > 0 ? "Clear " + Crumbs.Core.Fmt.Bytes(bytes) : "Clear";
        }
    }

    public bool CanClear => System.Linq.Enumerable.Any(Kinds, k => k.IsChecked);

    /// <summary>
    /// Called by PrivacyKindRow.IsChecked whenever a checkbox really changes.
    /// </summary>
    internal void Changed() {
        OnPropertyChanged(nameof(ClearText));
        OnPropertyChanged(nameof(CanClear));
    }
}

// One thing the browser keeps, as a row with its own checkbox.
public sealed class PrivacyKindRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    private readonly Crumbs.Core.PrivacyKind Kind_;
    private readonly Crumbs.Core.CleanItem Item;
    private readonly PrivacyRow Row;
    private bool isChecked;

    public PrivacyKindRow(Crumbs.Core.PrivacyKind kind, Crumbs.Core.CleanItem item, bool on, PrivacyRow row) {
        Kind_ = kind;
        Item = item;
        Row = row;
        isChecked = on;
    }

    public Crumbs.Core.PrivacyKind Kind => Kind_;
    public long Bytes => Item.Bytes;
    /// <summary>
    /// Upper-cases only the first character. An empty label would throw here on t[0].
    /// </summary>
    public string Label { get { var t = Crumbs.Platform.Privacy.Label(Kind_); return char.ToUpperInvariant(t[0]) + t.Substring(1); } }
    /// <summary>
    /// A count of entries takes priority over bytes: 1 gives "1 page", 1234 gives "1,234 pages"
    /// with the culture's separator.
    /// </summary>
    public string Size => Item.Entries is int n ? (n == 1 ? "1 page" : n.ToString("N0") + " pages") : Crumbs.Core.Fmt.Bytes(Item.Bytes);

    /// <summary>
    /// History warns that the change is permanent only when its removal edits the database. Any
    /// kind other than History and SiteData gets the cache text.
    /// </summary>
    public string Hint => Kind_ switch {
        Crumbs.Core.PrivacyKind.History => Item.Removal == Crumbs.Core.Removal.EditDatabase
            ? "Pages you visited and the downloads list. Bookmarked pages stay; this can't be undone"
            : "Pages you visited and the downloads list",
        Crumbs.Core.PrivacyKind.SiteData => "Signs you out of websites",
        _ => "Saved copies of pages; they come back as you browse"
    };

    public bool IsChecked {
        get => isChecked;
        set {
            // SetProperty returns false for an unchanged value, so the parent is told only of real
            // changes.
            if (!SetProperty(ref isChecked, value)) return;
            Row.Changed();
        }
    }
}

// One row of the security check: its status as an icon and colour, and a
// link to its settings where it has one.
public sealed class SecurityRow {
    private readonly Crumbs.Core.SecurityCheck S;
    private readonly bool Div;
    public SecurityRow(Crumbs.Core.SecurityCheck c, bool divider) {
        S = c;
        Div = divider;
        OpenSettings = new CommunityToolkit.Mvvm.Input.RelayCommand(() => OpenUri(S.SettingsUri));
    }

    public string Title => S.Title;
    public string Explanation => S.Explanation;
    public bool Divider => Div;
    /// <summary>
    /// Any status other than Ok or Attention shows the question icon and the neutral colour.
    /// </summary>
    public string Icon => S.Status == Crumbs.Core.CheckStatus.Ok ? "CheckmarkCircle" :
        S.Status == Crumbs.Core.CheckStatus.Attention ? "Warning" : "QuestionCircle";
    public Avalonia.Media.Color Color => S.Status == Crumbs.Core.CheckStatus.Ok ? Crumbs.Theme.T.Good :
        S.Status == Crumbs.Core.CheckStatus.Attention ? Crumbs.Theme.T.Caution : Crumbs.Theme.T.Neutral;

    public bool HasSettings => !string.IsNullOrEmpty(S.SettingsUri);
    public System.Windows.Input.ICommand OpenSettings { get; }

    /// <summary>
    /// Shell execute hands the URI to its default handler. Both caught exception types are
    /// swallowed, so a failed launch does nothing, and any returned Process handle is disposed at
    /// once.
    /// </summary>
    private static void OpenUri(string uri) {
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        } catch (System.ComponentModel.Win32Exception) {
        } catch (System.InvalidOperationException) {
        }
    }
}

// One sensor, and what it's told each app. A second store, when given, is
// merged in app by app, keeping the most recent use of each.
public sealed class CapabilityRow {
    private readonly Crumbs.Core.CapabilityAccess Cap;
    private readonly Crumbs.Core.CapabilityAccess? Extra;

    public CapabilityRow(Crumbs.Core.CapabilityAccess c, Crumbs.Core.CapabilityAccess? extra) {
        Cap = c;
        Extra = extra;
        OpenSettings = new CommunityToolkit.Mvvm.Input.RelayCommand(() => {
            // Same launch-and-swallow pattern as SecurityRow.OpenUri.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Cap.SettingsUri) { UseShellExecute = true })?.Dispose(); }
            catch (System.ComponentModel.Win32Exception) { } catch (System.InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Rebuilt on every read. With a second store, entries are grouped by Id ignoring case, and
    /// each group keeps the latest LastUsed, with null counting as oldest. So "App" last used
    /// yesterday in Cap and "app" last used an hour ago in Extra yields the Extra entry. On a tie
    /// MaxBy keeps the first entry, which is Cap's. Without a second store, Cap's apps pass through
    /// unmerged.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Crumbs.Core.AppAccess> AllApps => Extra == null ? Cap.Apps :
        System.Linq.Enumerable.Select(
            System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Concat(Cap.Apps, Extra.Apps), a => a.Id, System.StringComparer.OrdinalIgnoreCase),
            g => System.Linq.Enumerable.MaxBy(g, a => a.LastUsed ?? System.DateTime.MinValue));

    /// <summary>
    /// Any capability other than the first three is named as screen capture, and the icon follows
    /// the same rule.
    /// </summary>
    public string Name => Cap.Capability switch {
        Crumbs.Core.PrivacyCapability.Camera => "Camera",
        Crumbs.Core.PrivacyCapability.Microphone => "Microphone",
        Crumbs.Core.PrivacyCapability.Location => "Location",
        _ => "Screen capture"
    };

    public string Icon => Cap.Capability switch {
        Crumbs.Core.PrivacyCapability.Camera => "Video",
        Crumbs.Core.PrivacyCapability.Microphone => "Mic",
        Crumbs.Core.PrivacyCapability.Location => "Location",
        _ => "ScreenCut"
    };

    public string Status {
        get {
            // The switched-off check comes first, so apps in use are not listed while access is
            // off. In-use names are joined in AllApps order.
            if (!Cap.DeviceAllowed || !Cap.AppsAllowed) return "Turned off for apps";
            var inUse = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(AllApps, a => a.InUse), a => a.Name));
            if (inUse.Count > 0) return "In use now by " + string.Join(", ", inUse);
            return Crumbs.Core.Fmt.Plural(System.Linq.Enumerable.Count(AllApps, a => a.Allowed), "app") + " allowed";
        }
    }

    /// <summary>
    /// Keeps apps that were ever used or are in use now. In-use apps come first, then the most
    /// recent LastUsed, and at most five are kept. A new list is built on each read, HasApps
    /// included.
    /// </summary>
    public System.Collections.Generic.List<AccessAppRow> Apps => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
        System.Linq.Enumerable.Take(
            System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(AllApps, a => a.LastUsed != null || a.InUse), a => a.InUse), a => a.LastUsed), 5),
        a => new AccessAppRow(a)));

    public bool HasApps => Apps.Count > 0;
    public System.Windows.Input.ICommand OpenSettings { get; }
}

/// <summary>
/// One app's use of a sensor, as shown in a CapabilityRow.
/// </summary>
public sealed class AccessAppRow {
    private readonly Crumbs.Core.AppAccess A;
    public AccessAppRow(Crumbs.Core.AppAccess a) { A = a; }
    public string Name => A.Name;
    public string ExePath => A.ExePath;
    /// <summary>
    /// Within the last day gives relative text, older gives AppModel.When. An app not in use and
    /// never used gets an empty string, and a future time counts as within the day.
    /// </summary>
    public string When => A.InUse ? "Using it now"
        : A.LastUsed is { } t ? (System.DateTime.Now - t < System.TimeSpan.FromDays(1) ? "Last used " + Crumbs.Core.Fmt.Relative(t) : "Last used " + AppModel.When(t))
        : "";
}
