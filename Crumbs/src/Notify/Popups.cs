using Crumbs.Core;
using Crumbs.Views;
using Avalonia.Threading;

namespace Crumbs.Notify;

/// <summary>
/// Shows alerts one at a time. While one is showing the rest wait, and a short pause separates one
/// card from the next. Called on the UI thread.
/// </summary>
public static class Popups
{
    private static readonly Queue<Alert> waiting = new();
    private static AlertPopup? showing;
    private static DispatcherTimer? recheck;
    private static bool pausing;

    public static event Action<Alert>? Shown;

    public static event Action? Gone;

    public static event Action<Alert>? Expired;

    public static bool Showing => showing is not null;

    internal static AlertPopup? Current => showing;

    public static void Show(Alert alert)
    {
        waiting.Enqueue(alert);
        Next();
    }

    private static void Next()
    {
        // Only one card at a time. During the pause after a close, the timer in Closed calls back
        // in.
        if (showing is not null || pausing)
        {
            return;
        }
        // A popup queued on a day that has gone by has nothing left to act on, so it lapses.
        while (waiting.TryPeek(out Alert? oldest) && oldest.Raised.Date != DateTime.Today)
        {
            // Only the front of the queue is checked. A stale alert behind a current one lapses
            // when it reaches the front.
            Expired?.Invoke(waiting.Dequeue());
        }
        if (waiting.Count == 0)
        {
            // With nothing left to show, there is no reason to keep polling for quiet to end.
            Recheck(false);
            return;
        }
        // Windows is asking for quiet, so the card waits until it no longer is.
        if (QuietTimes.Reason() is not null)
        {
            // The quiet can end without anything else here waking us. Check again every minute until
            // it does.
            Recheck(true);
            return;
        }
        // Quiet is over, or never was, so the minute timer stops.
        Recheck(false);
        Alert alert = waiting.Dequeue();
        AlertPopup popup;
        try
        {
            popup = new AlertPopup(alert, Follow);
        }
        catch (Exception ex)
        {
            // A card that won't build takes its alert with it. The ones behind it still get their turn.
            ErrorLog.Write(ex);
            Next();
            return;
        }
        popup.Closed += (_, _) => Closed(popup);
        showing = popup;
        try
        {
            popup.Present();
        }
        catch (Exception ex)
        {
            // Showing it failed part way, so it may be up without us knowing -- close it rather than
            // leaving a card on screen that nothing will ever take down. Whatever came queued behind it
            // is still waiting to go out.
            ErrorLog.Write(ex);
            // Cleared before Close, so the Closed handler finds another popup and returns. Gone is
            // raised only once, here.
            showing = null;
            try
            {
                popup.Close();
            }
            catch (Exception ex2)
            {
                ErrorLog.Write(ex2);
            }
            Gone?.Invoke();
            Next();
            return;
        }
        Shown?.Invoke(alert);
    }

    private static void Closed(AlertPopup popup)
    {
        // A close from a card that is no longer current, such as one taken down after a failed
        // Present, must not clear the current card.
        if (showing != popup)
        {
            return;
        }
        showing = null;
        Gone?.Invoke();
        if (waiting.Count == 0)
        {
            return;
        }
        // Raising the next one straight away would run the two together. Give it a beat, then let
        // Next() decide.
        pausing = true;
        // Alerts shown during the pause only queue, since Next returns while pausing is set.
        DispatcherTimer.RunOnce(
            () =>
            {
                pausing = false;
                Next();
            },
            TimeSpan.FromSeconds(1)
        );
    }

    private static void Recheck(bool on)
    {
        if (!on)
        {
            recheck?.Stop();
            recheck = null;
            return;
        }
        if (recheck is not null)
        {
            // Already polling. A second timer would double the ticks.
            return;
        }
        recheck = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each tick reruns Next, which stops this timer once quiet ends or the queue empties.
        recheck.Tick += (_, _) => Next();
        recheck.Start();
    }

    /// <summary>
    /// How a card that stands for a page opens it. Set by the application; does nothing until then.
    /// </summary>
    public static Action<string> Follow { get; set; } = static _ => { };
}
