namespace Crumbs.Core;

/// <summary>One app that runs automatically when you log in.</summary>
public sealed class StartupItem
{
    /// <summary>
    /// Each construction gets a new Guid, so rebuilding an entry yields a different id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string DisplayName { get; set; } = "";

    /// <summary>Publisher / entry name shown under it.</summary>
    public string Label { get; set; } = "";

    /// <summary>True = only this account; false = every account (needs admin).</summary>
    public bool IsUserScope { get; set; } = true;

    /// <summary>
    /// Derived only from scope and not settable on its own; every-account entries always report
    /// true.
    /// </summary>
    public bool NeedsAdmin => !IsUserScope;

    public bool RunsAtLogin { get; set; } = true;

    /// <summary>Being on vs off.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Empty rather than null when unset, while Target and AppPath stay null instead.
    /// </summary>
    public string Command { get; set; } = "";

    public string? Target { get; set; }

    public string? AppPath { get; set; }

    public StartupSource Source { get; set; }

    /// <summary>The command's program is gone.</summary>
    public bool TargetMissing { get; set; }

    /// <summary>Registry "Run" value name.</summary>
    public string? RegistryKey { get; set; }

    /// <summary>StartupApproved value name.</summary>
    public string? ApprovedKey { get; set; }

    /// <summary>Startup-folder shortcut path.</summary>
    public string? FilePath { get; set; }

    /// <summary>Scheduled-task path.</summary>
    public string? TaskPath { get; set; }

    /// <summary>Package family name.</summary>
    public string? PackageKey { get; set; }
}
