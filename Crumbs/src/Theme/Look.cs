namespace Crumbs.Theme;

/// <summary>How much the window shows: Simple keeps to the essentials, Detailed adds the live graphs and the extra pages.</summary>
public enum Density { Simple, Detailed }

/// <summary>
/// The look, chosen in settings and saved by name. It sets the accent colours and whether glows
/// are drawn (see <see cref="T.Apply"/>).
/// </summary>
public enum Style { Aero, Fluent, Glass, Minimal, Warm }
