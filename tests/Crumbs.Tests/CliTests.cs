/*
 * Checks the command line's output and switches. Report.Print and Report.Plan run on the fixed
 * Demo.Result scan, so their text can be matched exactly. Cli.Run is checked through its exit
 * codes and the lines it prints. Options.Parse and the Tools helpers are checked by reading static
 * state back. The licence test swaps AppPaths.Data and Console.Out and puts both back in finally,
 * and the parsing tests finish with an empty parse so that later tests start from the defaults.
 */
using System.Text;
using Avalonia;
using Avalonia.Styling;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.Views;

namespace Crumbs.Tests;

/// <summary>The command line's jobs: the report and the plan on a scan the test has, the licence
/// switches (no key passes here, and the server can't be reached), and the switches themselves.</summary>
[Collection("AppPaths")]
public class CliTests
{
    /// <summary>
    /// Trailing newlines leave no empty entries behind, so a count of lines means a count of
    /// printed lines.
    /// </summary>
    static string[] Lines(StringWriter o) => o.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void ReportPrintsMachineFindingsCleanupAndStartup()
    {
        var r = Demo.Result();
        var o = new StringWriter();
        Report.Print(o, r);
        var text = o.ToString();
        Assert.StartsWith("Surface Laptop (7th Edition) | Intel Core Ultra 7 268V | ", text);
        Assert.Contains($"health {r.Score}/100", text);
        Assert.All(r.Findings, f => Assert.Contains(f.Title, text));
        Assert.Contains($"Cleanup (default selection {Fmt.Bytes(r.DefaultCleanBytes)}):", text);
        Assert.Contains("  [x] App caches: ", text);
        Assert.Contains($"Startup items: {r.Startup.Count}, broken: [{string.Join(", ", r.Startup.Where(s => s.TargetMissing).Select(s => s.DisplayName))}]", text);
    }

    [Fact]
    public void PlanListsEachDefaultPathAndBrokenUserStartupEntries()
    {
        var r = Demo.Result();
        var o = new StringWriter();
        Report.Plan(o, r);
        var lines = Lines(o);
        // Plan prints one line for each path of each default item, plus one for each broken
        // user-scope startup entry; nothing else may appear.
        Assert.Equal(r.DefaultItems.Sum(i => i.Paths.Count) + r.Startup.Count(s => s.TargetMissing && s.IsUserScope), lines.Length);
        Assert.Contains(lines, l => l.StartsWith("installers\trecycle\t"));
        Assert.Contains(lines, l => l.StartsWith("caches\tempty\t"));
        Assert.Contains(lines, l => l.StartsWith("startup\tremove\t-\t"));
        // Junk an open app holds is not in the default selection.
        Assert.DoesNotContain(lines, l => l.Contains("\tcloses "));
    }

    [Fact]
    public void LicenceSwitchesEndInTheirOwnMessages()
    {
        var (data, output) = (AppPaths.Data, Console.Out);
        AppPaths.Data = Directory.CreateTempSubdirectory().FullName;
        var o = new StringWriter();
        Console.SetOut(o);
        try
        {
            // A token for another machine, which can't be signed either: it counts as none.
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"v":1,"key":"CRMB-ABCD-EFGH-JKMN-PQRS","m":"other","t":0,"p":"pro"}"""));
            // The licence file is the payload and a signature joined by a dot, with the base64
            // padding stripped from both.
            File.WriteAllText(Path.Combine(AppPaths.Data, "license"), payload.TrimEnd('=') + "." + Convert.ToBase64String(new byte[64]).TrimEnd('='));
            // With no valid licence, --license together with --deactivate still exits 0, while
            // --deactivate on its own exits 1.
            Assert.Equal(0, Cli.Run(["--license", "--deactivate"]));
            Assert.Equal(1, Cli.Run(["--deactivate"]));
            Assert.Equal(1, Cli.Run(["--activate", "CRMB-ABCD-EFGH"]));
            // Well formed, but ixvabex.example never answers.
            Assert.Equal(1, Cli.Run(["--activate", "crmb abcd efgh jkmn pqrs"]));
            // Each run prints one line, in run order. The short key fails as Format before any
            // request is made, and the well-formed one fails as Offline.
            Assert.Equal(["Not activated on this PC.", "Not activated on this PC.",
                "Not activated: " + License.Failure.Format.Message, "Not activated: " + License.Failure.Offline.Message], Lines(o));
        }
        finally
        {
            Console.SetOut(output);
            Directory.Delete(AppPaths.Data, true);
            AppPaths.Data = data;
        }
    }

    [Fact]
    public void OptionsReadTheSwitches()
    {
        // The bare argument becomes Link exactly as given, uppercase scheme included.
        Options.Parse(["--pro", "--snapshot", "out", "--size", "1280x720", "--only", "a, b,,c", "--theme", "LIGHT", "CRUMBS:mute/RecycleBinBig", "--page"]);
        Assert.False(Demo.Pro); // only together with --demo
        Assert.Equal("out", Options.SnapshotFolder);
        Assert.Equal(new PixelSize(1280, 720), Options.SnapshotSize);
        Assert.Equal(["a", "b", "c"], Options.SnapshotOnly!.Order());
        Assert.Equal(ThemeVariant.Light, Options.Theme);
        Assert.Equal("CRUMBS:mute/RecycleBinBig", Options.Link);
        Assert.True(Options.Background); // a mute starts quietly
        Assert.Null(Options.Page); // the last argument has no value
        // Parsing again replaces what the first parse set. An unknown theme gives null, an open
        // link doesn't start in the background, and --page takes the next argument even though it
        // starts with dashes.
        Options.Parse(["--theme", "blue", "crumbs:open/space", "--page", "--bench"]);
        Assert.Null(Options.Theme);
        Assert.False(Options.Background);
        Assert.Equal("--bench", Options.Page);
        // Options are static, so they are reset for the tests that follow.
        Options.Parse([]);
    }

    [Fact]
    public void SnapshotTakesOnlyWhatIsListedAndBenchReportsTheUpperMedian()
    {
        Options.Parse(["--only", "tray,overview-gauge"]);
        Assert.True(Tools.Wanted("overview-gauge", extra: true)); // an extra, when asked for by name
        // A name that is not in the --only list is not taken.
        Assert.False(Tools.Wanted("overview"));
        // Sorted, the values are 1,2,3,4; with an even count the upper of the two middle values,
        // 3, is returned.
        Assert.Equal(3, Tools.Median([4, 1, 3, 2]));
        Options.Parse([]);
    }
}
