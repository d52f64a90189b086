namespace Crumbs.Core;

/// <summary>The app's pages, in sidebar order; Tidy is reached from the Cleanup page.</summary>
public enum Page { Overview, Cleanup, Space, Apps, Uninstaller, Startup, Protection, Health, History, Tidy }

/// <summary>The kinds of notice; saved by name, so the names stay.</summary>
public enum NoticeKind
{
    RecycleBinBig, DiskAlmostFull, NewStartupItem, JunkBuiltUp, BackupOld, UpdatesAvailable,
    DriveOrBattery, MemoryHigh, HeavyApp, ScheduledCleaningFinished, LeftoversFound, DriveHasTrash, WeeklySummary,
}

/// <summary>How much a finding matters, least first (findings sort by it).</summary>
public enum Severity { Good, Info, Notice, Warning, Critical }

/// <summary>How a cleanup item is removed.</summary>
public enum Removal { Delete, Recycle, EditDatabase }

public enum PrivacyKind { History, SiteData, Cache }

public enum PrivacyCapability { Camera, Microphone, Location, ScreenCapture, ScreenCaptureWithoutBorder }

public enum CheckStatus { Ok, Attention }

public enum BackupKind { FileHistory, OneDriveFolders, WindowsBackup, SystemImage }

/// <summary>Where boot times were read from.</summary>
public enum BootSource { StartupEvents, Diagnostics }

public enum StartupSource { RunKey, StartupFolder, ScheduledTask, StoreApp }

public enum TidyKind { Installer, Duplicate, OldDownload, OldScreenshot }

/// <summary>Missing: gone before the move. Changed: written to since the plan. Failed: not allowed there, or the move failed.</summary>
public enum TidyMoveOutcome { Moved, Missing, Changed, Failed }

public enum LeftoverKind { Folder, InstallFolder, Shortcut, DesktopShortcut, BrokenShortcut, Junction, Tooling, RegistryKey }

public enum DuplicateStage { Scan, Partial, Full }

/// <summary>What a list of picked paths is, so the remover checks them by the right rule.</summary>
public enum PickedKind { SpaceItem, DeviceBackup, TidyItem }

public enum AppCloseState { Closed, StillOpen, StillInBackground }

public enum UninstallResult { NotStarted, Removed, StillInstalled, Declined }

public enum ReclaimKind { SystemFile }
