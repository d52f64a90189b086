/*
 * Models a batch uninstall for the view. UninstallRun holds the steps, a cancellation source and
 * computed title, subtitle, footer and button flags; none of these is notified on its own, so
 * Changed must be called after any step or flag change. Each UninstallStep tracks one app's
 * StepState with an optional note, plus its leftovers as LeftoverRow objects. LeftoverGroup keeps
 * such rows for one app and has a Keep command that asks the model to dismiss the group. Every
 * LeftoverRow calls the model's LeftoversTicked callback when its tick changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;

namespace Crumbs.ViewModels;

/// <summary>A batch of uninstalls, one step per app, and afterwards the leftovers they left behind.</summary>
public sealed class UninstallRun : ObservableObject
{
    /// <summary>
    /// Cancelled at most once, by Stop; code reading StopToken sees the cancellation, while
    /// Stopping drives the view.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    public UninstallRun(List<UninstallStep> steps) => Steps = steps;

    public List<UninstallStep> Steps { get; }
    public ICommand StopCommand { get; init; }
    public ICommand RemoveCommand { get; init; }
    public ICommand DoneCommand { get; init; }

    public bool Finished { get; private set; }
    public bool Stopping { get; private set; }
    /// <summary>
    /// Set by outside code; CanRemove reads it, but the view only sees a change after Changed is
    /// called.
    /// </summary>
    internal bool Removing { get; set; }
    internal CancellationToken StopToken => stop.Token;

    public string Title
    {
        get
        {
            // For example, three finished steps with two Done give "Uninstalled 2 of 3 apps", and
            // none Done gives "Nothing was uninstalled". A single app is named instead of counted.
            int all = Steps.Count;
            int done = Steps.Count(s => s.State == StepState.Done);
            if (!Finished) return all == 1 ? "Uninstalling " + Steps[0].Name : $"Uninstalling {all} apps";
            if (done == 0) return "Nothing was uninstalled";
            if (done != all) return $"Uninstalled {done} of {all} apps";
            return all == 1 ? "Uninstalled " + Steps[0].Name : $"Uninstalled {all} apps";
        }
    }

    public string Subtitle
    {
        get
        {
            if (Finished)
                return HasLeftovers
                    ? "Here's what they left behind, all ticked. Files go to the Recycle Bin; registry keys are backed up first."
                    : "Nothing was left behind.";
            return Stopping ? "Stopping after this app." : "Some apps ask for an administrator, as they do from Settings.";
        }
    }

    public bool CanStop => !Finished && !Stopping;
    public bool HasLeftovers => Steps.Any(s => s.Leftovers.Count > 0);

    /// <summary>
    /// Rebuilt on every read: it collects the checked leftover items across all steps.
    /// </summary>
    private List<Leftover> Ticked => Steps.SelectMany(s => s.Leftovers.Where(l => l.IsChecked).Select(l => l.Item)).ToList();

    public string Footer
    {
        get
        {
            var ticked = Ticked;
            // An empty selection shows a fixed message instead of a zero total. Two ticked items
            // of 1,000 and 3,000 bytes give Plural(2, "leftover") and Bytes(4000).
            if (ticked == null || ticked.Count <= 0) return "Nothing ticked";
            return Fmt.Plural(ticked.Count, "leftover") + " · " + Fmt.Bytes(ticked.Sum(l => l.Bytes));
        }
    }

    public bool ShowFooter => Finished;
    public bool ShowRemove => Finished && HasLeftovers;
    public bool CanRemove => Finished && !Removing && Ticked.Count > 0;

    internal void Stop()
    {
        // Calling this again, or after Finish, does nothing, so the source is cancelled once.
        if (Finished || Stopping) return;
        Stopping = true;
        stop.Cancel();
        Changed();
    }

    internal void Finish()
    {
        // Stopping is left as it was; CanStop turns false through Finished.
        Finished = true;
        Changed();
    }

    internal void Changed()
    {
        // Every computed property is announced here, since each one derives from Steps or the
        // flags.
        foreach (var name in new[] { nameof(Finished), nameof(Stopping), nameof(Title), nameof(Subtitle), nameof(CanStop), nameof(HasLeftovers), nameof(Footer), nameof(ShowFooter), nameof(ShowRemove), nameof(CanRemove) })
            OnPropertyChanged(name);
    }
}

/// <summary>One app in a multi-select uninstall.</summary>
public sealed partial class UninstallStep : ObservableObject
{
    /// <summary>
    /// Used only to pass the LeftoversTicked callback to new rows.
    /// </summary>
    private readonly AppModel m;
    private string? note;

    public UninstallStep(InstalledApp app, AppModel model) => (App, m) = (app, model);

    public InstalledApp App { get; }
    public string Name => App.Name;
    public string? IconPath => InstalledAppRow.IconFor(App);

    internal string? EntryBackup { get; set; }
    public ObservableCollection<LeftoverRow> Leftovers { get; } = new();

    /// <summary>
    /// The generated State property also announces each derived state property listed here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(StateBrush), nameof(Working), nameof(IsDone), nameof(IsProblem), nameof(IsWaiting))]
    private StepState state;

    /// <summary>
    /// Done shows the note when one was given. Skipped, and any state not listed, show "Skipped · "
    /// followed by the note.
    /// </summary>
    public string StateText => State switch
    {
        StepState.Waiting => "Waiting",
        StepState.Closing => "Closing",
        StepState.Uninstalling => "Uninstalling",
        StepState.Looking => "Looking for leftovers",
        StepState.Done => note ?? "Done",
        StepState.StillInstalled => "Still installed",
        _ => "Skipped · " + note,
    };

    /// <summary>
    /// A new brush is built on each read from the current theme colour.
    /// </summary>
    public IBrush StateBrush => new SolidColorBrush(State switch
    {
        StepState.Done => Crumbs.Theme.T.Good,
        StepState.StillInstalled => Crumbs.Theme.T.Caution,
        _ => Crumbs.Theme.T.Text2,
    });

    public bool Working => State is StepState.Closing or StepState.Uninstalling or StepState.Looking;
    public bool IsDone => State == StepState.Done;
    public bool IsProblem => State is StepState.StillInstalled or StepState.Skipped;
    public bool IsWaiting => State == StepState.Waiting;
    public bool HasLeftovers => Leftovers.Count > 0;

    internal void SetLeftovers(List<Leftover> found)
    {
        Leftovers.Clear();
        // Non-registry items sort first because false orders before true, and the largest come
        // first within each kind. For example, folders of 5 MB and 1 MB come before any registry
        // key.
        foreach (var i in found.OrderBy(i => i.IsRegistry).ThenByDescending(i => i.Bytes)) Leftovers.Add(new LeftoverRow(i, m.LeftoversTicked));
        OnPropertyChanged(nameof(HasLeftovers));
    }

    /// <summary>Drops the rows whose leftover is no longer there.</summary>
    internal void DropGone()
    {
        // ToList takes a snapshot so the collection is not changed while it is being enumerated.
        foreach (var r in Leftovers.Where(r => Platform.Leftovers.IsGone(r.Item)).ToList()) Leftovers.Remove(r);
        OnPropertyChanged(nameof(HasLeftovers));
    }

    /// <summary>
    /// StateText is raised explicitly because the note can change while State is already Done, and
    /// then the generated setter raises nothing.
    /// </summary>
    internal void Done(string text) { note = text; State = StepState.Done; OnPropertyChanged(nameof(StateText)); }
    /// <summary>
    /// Leftovers are cleared before the state changes, so a skipped step never shows leftovers.
    /// </summary>
    internal void Skip(string why) { note = why; Leftovers.Clear(); OnPropertyChanged(nameof(HasLeftovers)); State = StepState.Skipped; OnPropertyChanged(nameof(StateText)); }
}

public sealed class LeftoverGroup : ObservableObject
{
    public LeftoverGroup(InstalledApp app, List<Leftover> items, AppModel model)
    {
        App = app;
        // Uses the same ordering as SetLeftovers: files before registry keys, largest first.
        Items = new(items.OrderBy(i => i.IsRegistry).ThenByDescending(i => i.Bytes).Select(i => new LeftoverRow(i, model.LeftoversTicked)));
        Keep = new RelayCommand(() => model.DismissLeftovers(this));
    }

    public InstalledApp App { get; }
    public string Title => App.Name;
    public string Detail => Fmt.Plural(Items.Count, "item") + " · " + Fmt.Bytes(Items.Sum(i => i.Item.Bytes));
    public ObservableCollection<LeftoverRow> Items { get; }
    public ICommand Keep { get; }
    /// <summary>
    /// Returns the number of rows left, so the caller can tell when the group is empty.
    /// </summary>
    internal int Drop(IReadOnlySet<LeftoverRow> gone)
    {
        foreach (var r in Items.Where(gone.Contains).ToList()) Items.Remove(r);
        OnPropertyChanged(nameof(Detail));
        return Items.Count;
    }
}

/// <summary>Something an uninstalled app left behind, ticked or not.</summary>
public sealed partial class LeftoverRow : ObservableObject
{
    public LeftoverRow(Leftover item, Action changed) { Item = item; this.changed = changed; }
    private readonly Action changed;

    public Leftover Item { get; }
    /// <summary>
    /// Registry keys show their full path. File paths show their last segment after trailing
    /// backslashes are trimmed, so a folder path ending in "\Foo\" shows "Foo".
    /// </summary>
    public string Name => Item.IsRegistry ? Item.Path : Path.GetFileName(Item.Path.TrimEnd('\\'));
    public string Detail => Item.IsRegistry ? Item.Reason : Item.Reason + " · " + Item.Path + (Item.NeedsAdmin ? " · needs an administrator" : "");
    public string Size => Fmt.Bytes(Item.Bytes);
    public string Icon => Item.Kind switch { LeftoverKind.RegistryKey => "Code", LeftoverKind.Shortcut or LeftoverKind.Junction => "Link", LeftoverKind.Tooling => "FolderOpen", _ => "Folder" };

    /// <summary>
    /// Every leftover starts ticked, which matches the finished subtitle.
    /// </summary>
    [ObservableProperty] private bool isChecked = true;
    /// <summary>
    /// Invoked on each change so that the model can refresh whatever depends on the ticked set.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => changed.Invoke();
}
