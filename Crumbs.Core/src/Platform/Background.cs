namespace Crumbs.Platform;

/// <summary>
/// A scope that runs the current thread in Windows' background mode - low CPU, I/O and memory
/// priority - so a scan never makes the machine feel slow. Nested scopes on one thread share the
/// outermost one; off Windows it changes nothing. Dispose on the thread that entered.
/// </summary>
public sealed class Background : IDisposable
{
    private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
    private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

    [ThreadStatic]
    private static int depth;

    private readonly int thread = Environment.CurrentManagedThreadId;
    private readonly bool began;
    private bool disposed;

    private Background(bool began) => this.began = began;

    /// <summary>Enters background mode for this thread until the returned scope is disposed.</summary>
    public static Background Enter()
    {
        bool begin = depth++ == 0 && OperatingSystem.IsWindows() && Switch(THREAD_MODE_BACKGROUND_BEGIN);
        return new Background(begin);
    }

    public void Dispose()
    {
        // Background mode belongs to a thread: disposed on another one, there is nothing to end.
        if (disposed || thread != Environment.CurrentManagedThreadId) return;
        disposed = true;
        depth--;
        if (began) Switch(THREAD_MODE_BACKGROUND_END);
    }

    private static bool Switch(int mode) => Native.SetThreadPriority(Native.GetCurrentThread(), mode);
}
