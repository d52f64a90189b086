using System.Runtime.InteropServices;

namespace Crumbs.Notify;

/// <summary>
/// Whether Windows is asking for quiet, read from the shell's notification state and from the
/// Do Not Disturb profile held in WNF.
/// </summary>
public static class QuietTimes
{
    /// <summary>The notification state in which Windows accepts notifications.</summary>
    private const int Accepts = 5;

    private const ulong QuietHoursActiveProfileChanged = 973628810547108981;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>Reads the data of a WNF state name.</summary>
    [DllImport("ntdll.dll")]
    private static unsafe extern int NtQueryWnfStateData(ulong* stateName, nint typeId, nint explicitScope, out uint changeStamp, void* buffer, ref uint bufferSize);

    /// <summary>The reason quiet is on, or null when nothing is in the way.</summary>
    public static string? Reason()
    {
        (int? state, int? profile) = Read();
        // Do Not Disturb outranks the shell state. Any profile above zero counts as quiet; zero or
        // unreadable does not.
        if (profile is > 0)
        {
            return "Do Not Disturb is on";
        }
        // An unreadable state is not taken as quiet, so cards still show.
        if (state is not null && state != Accepts)
        {
            return Describe(state.Value);
        }
        return null;
    }

    /// <summary>
    /// What Windows says right now, for the log. Null means the answer could not be read, which is
    /// different from a definite no.
    /// </summary>
    public static (int? State, int? Profile) Read() => (UserNotificationState(), DoNotDisturbProfile());

    /// <summary>
    /// States outside the known set still get a reason, with the raw number kept for the log.
    /// </summary>
    public static string Describe(int state) => state switch
    {
        1 => "the screen is locked or the screen saver is on",
        2 => "a full-screen app or a presentation is running",
        3 => "a full-screen game is running",
        4 => "presentation mode is on",
        Accepts => "nothing in the way",
        6 => "Windows' quiet hour after setup",
        7 => "a full-screen Store app is running",
        _ => $"Windows says it's busy (state {state})",
    };

    /// <summary>Null when the shell is too old to ask.</summary>
    private static int? UserNotificationState()
    {
        try
        {
            // A failing HRESULT reads as unknown, not as busy.
            return SHQueryUserNotificationState(out int state) < 0 ? null : state;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Null when the state name isn't there to read.</summary>
    private static unsafe int? DoNotDisturbProfile()
    {
        try
        {
            ulong name = QuietHoursActiveProfileChanged;
            // Only the first four bytes are read, as an int.
            byte* buffer = stackalloc byte[16];
            uint size = 16, stamp;
            // A negative status means unreadable. Fewer than four bytes back is read as no
            // profile.
            return NtQueryWnfStateData(&name, 0, 0, out stamp, buffer, ref size) < 0
                ? null
                : size >= 4 ? *(int*)buffer : 0;
        }
        catch (Exception e) when (
            e is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            return null;
        }
    }
}
