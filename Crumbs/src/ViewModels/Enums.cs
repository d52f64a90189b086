namespace Crumbs.ViewModels;

/// <summary>What the inspector pane beside the page shows; None when it is closed.</summary>
public enum InspectorKind { None, Score, Processor, Memory, Storage }

/// <summary>The uninstaller's filter pills.</summary>
public enum UninstallerFilter { All, NotUsed, Large, Leftovers, Store }

/// <summary>Where one app's step of an uninstall run has got to.</summary>
public enum StepState { Waiting, Closing, Uninstalling, Looking, Done, StillInstalled, Skipped }
