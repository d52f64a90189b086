/*
 * Builds the health view, showing battery as a whole-number percent.
 */
using Avalonia.Controls;
using System;
namespace Crumbs.Views;
public partial class HealthPage : UserControl
{
    public HealthPage()
    {
        InitializeComponent();
        // Math.Round rounds halves to even, so 72.5 shows as 72%.
        BatteryPercent.Format = v => $"{(int)Math.Round(v)}%";
    }
}
