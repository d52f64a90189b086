using System.Windows.Input;
using Crumbs.Core;

namespace Crumbs.ViewModels;

/// <summary>One row in the sidebar — a page, its current reading, and whether that reading is a worry.</summary>
public sealed record SidebarRow(Page Page, string Title, string Icon, string Status, bool Checking, bool Attention, bool Selected, ICommand Go);
