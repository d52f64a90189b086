/*
 * Holds fixed sentences, plus one built from an app name, telling the user that Windows will ask
 * for permission before a change.
 */
namespace Crumbs.ViewModels;

/// <summary>The sentences Crumbs shows when Windows will ask for permission
/// first.</summary>
internal static class AdminAsks
{
	public const string ThisOne = "This one is set up for everyone on this PC, so Windows asks first.";
	public const string SomeOfThese = "Some of these are set up for everyone on this PC, so Windows asks first.";
	public const string Undo = "Some of these were set up for everyone on this PC, so Windows asks first.";
	public const string Leftovers = "Some of these are in folders shared by everyone on this PC, so Windows may ask first.";
	public const string Hibernation = "Hibernation is a setting for the whole PC, so Windows asks first.";

	/// <summary>
	/// The name is prepended as is, so Entry("Foo") starts "Foo is set up", and a null name leaves
	/// the sentence starting at " is set up".
	/// </summary>
	public static string Entry(string app) =>
		app + " is set up for everyone on this PC, so Windows asks before its entry is removed.";
}
