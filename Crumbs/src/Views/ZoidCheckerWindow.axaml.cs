/*
 * Declares a window class that adds no members or behaviour to Window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using FluentIcons.Common;
namespace Crumbs.Views;

public class ZoidCheckerWindow : Window
{
}
