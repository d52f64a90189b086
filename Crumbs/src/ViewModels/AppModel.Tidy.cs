using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>Tidy: suggestions of what could go. Each one moves to the Recycle Bin only when
/// picked, or through the automatic tidy.</summary>
public sealed partial class AppModel
{
    public void LoadTidy(bool force = false)
    {
        // && binds tighter than ||. The method returns while a load runs, or when not forced and
        // the last read was under 10 minutes ago. Forcing skips the age check but not the loading
        // check.
        if (tidyLoading || !force && DateTime.Now - tidyRead < TimeSpan.FromMinutes(10)) return;
        tidyLoading = true;

        _ = Task.Run(() =>
        {
            // If the scan throws, the list becomes empty rather than keeping the old suggestions.
            var found = new List<TidySuggestion>();
            try
            {
                found = Demo.Active ? Demo.Tidy() : TidySuggestions.Scan();
            }
            catch (Exception e) when (e is not OperationCanceledException) { ErrorLog.Write(e); }

            // State is changed only on the UI thread. tidyRead is set when the read ends, so the
            // 10 minutes count from then.
            Dispatcher.UIThread.Post(() =>
            {
                tidy = found;
                tidyRead = DateTime.Now;
                tidyLoading = false;
                NotifyTidy();
            });
        });
    }

    private void NotifyTidy()
    {
        OnPropertyChanged(nameof(TidyRows));
        OnPropertyChanged(nameof(HasTidy));
        OnPropertyChanged(nameof(TidyCaption));
    }

    /// <summary>
    /// Sorted by kind, then largest first. The third argument is false only for the first row.
    /// </summary>
    public List<TidyRow> TidyRows => tidy.OrderBy(t => t.Kind).ThenByDescending(t => t.Bytes)
        .Select((t, i) => new TidyRow(t, this, i > 0)).ToList();
    public bool HasTidy => tidy.Count > 0;

    public string TidyCaption =>
        $"{Fmt.Plural(tidy.Count, "suggestion")} · {Fmt.Bytes(tidy.Sum(t => t.Bytes))}. Nothing moves until you pick it.";

    /// <summary>Moving, not deleting: the suggestion goes to the Recycle Bin.</summary>
    public async void RecycleTidy(TidySuggestion s)
    {
        if (Demo.Active) { Toast = "Demo mode: nothing is moved."; return; }

        var result = await Task.Run(() => Actions.RecyclePicked([s.Path], PickedKind.TidyItem));
        if (result.Recycled.Count > 0)
        {
            // If nothing moved, the suggestion stays in the list.
            tidy.Remove(s);
            NotifyTidy();

            Report = new CleanReport { Freed = result.Freed, ItemCount = 1, Recycled = result.Recycled };
            ShowDoneCard();
        }
        else
        {
            Toast = "Crumbs couldn't move that one. It may be open in another app.";
        }
    }

    // -- Automatic tidy ------------------------------------------------------------

    /// <summary>Applies the automatic tidy plan at background priority, for licensed use only,
    /// and returns how many moves went through.</summary>
    internal async Task<int> RunAutoTidy()
    {
        // Unlicensed or demo use does no work and reports zero moves.
        if (!IsLicensed || Demo.Active) return 0;

        var results = await Task.Run(() =>
        {
            // The background priority lasts until the end of the lambda, after ApplyTidy.
            using var _ = Background.Enter();
            try
            {
                var plan = Crumbs.Platform.AutoTidy.Plan();
                return Actions.ApplyTidy(plan);
            }
            catch (Exception e) when (e is not OperationCanceledException) { ErrorLog.Write(e); return []; }
        });

        // The suggestions are read again once something has moved.
        if (results.Any(r => r.Moved)) LoadTidy(true);
        return results.Count(r => r.Moved);
    }
}
