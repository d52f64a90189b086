/*
 * Declares an empty user control with no members of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Crumbs.Views;

public class UpdateChecker : UserControl
{
}
