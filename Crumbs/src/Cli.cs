/*
 * Runs the program from the command line: it attaches to the parent console, then checks flags in
 * a fixed order for license status, deactivation and activation with a key. Otherwise it writes
 * either the plan or the full report into a buffer, converts it to ASCII and prints it. The return
 * value is the exit code: 0 on success, and 1 when nothing is activated, the spot can't be freed,
 * or activation throws.
 */
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.ViewModels;

namespace Crumbs;

internal static class Cli
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    public static void Attach()
    {
        // AttachConsole(-1) attaches to the parent process's console. It is skipped when output is
        // redirected, so pipes and files keep the original handle, and off Windows, where the console is already there.
        if (OperatingSystem.IsWindows() && !Console.IsOutputRedirected && AttachConsole(-1))
        {
            // AutoFlush makes each write reach the attached console immediately, without an
            // explicit flush.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.WriteLine();
        }
    }

    public static int Run(string[] args)
    {
        Attach();

        // The first matching flag wins, so with both --license and --deactivate only the status is
        // printed.
        if (args.Contains("--license"))
        {
            var t = License.Load();
            Console.WriteLine(t is null
                ? "Not activated on this PC."
                : $"Unlocked with {t.Key} (activated {DateTimeOffset.FromUnixTimeSeconds(t.T).LocalDateTime:g}); verified offline against the IxvaBex key.");
            return 0;
        }

        if (args.Contains("--deactivate"))
        {
            var t = License.Load();
            if (t is null)
            {
                Console.WriteLine("Not activated on this PC.");
                return 1;
            }
            // Blocks on the asynchronous removal. A false result still reports local removal but
            // exits with 1.
            var freed = License.Remove(t).GetAwaiter().GetResult();
            Console.WriteLine(freed ? $"Deactivated {t.Key}; its spot is free." : "Removed here, but couldn't reach IxvaBex to free the spot.");
            return freed ? 0 : 1;
        }

        if (Options.Value(args, "--activate") is { } key)
        {
            try
            {
                // Any exception from activation is caught below, its message printed, and the exit
                // code is 1.
                var t = License.Activate(key, AppModel.Version).GetAwaiter().GetResult();
                Console.WriteLine($"Activated {t.Key} on this PC.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Not activated: " + ex.Message);
                return 1;
            }
        }

        // The report is buffered so that Ascii can rewrite the whole text before it reaches the
        // console.
        var sw = new StringWriter();
        if (args.Contains("--plan"))
        {
            Report.Plan(sw);
        }
        else
        {
            Report.Print(sw);
        }
        Console.Write(Ascii(sw.ToString()));
        return 0;
    }

    // Consoles on a legacy code page render the report's non-ASCII glyphs
    // as mojibake. Downgrade the few that matter to ASCII.
    private static string Ascii(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            // For example, "3×4 … 20°" becomes "3x4 ... 20 deg". Any other non-ASCII character
            // becomes "?".
            sb.Append(c switch
            {
                < (char)128 => c.ToString(),
                '×' => "x",
                '…' => "...",
                '·' => "|",
                '–' or '—' => "-",
                '°' => " deg",
                _ => "?",
            });
        }
        return sb.ToString();
    }
}
