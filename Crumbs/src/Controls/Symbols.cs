using System;
using Avalonia.Controls;
using Avalonia.Media;
using FluentIcons.Avalonia;

namespace Crumbs.Controls;

/// <summary>Icons by name. Core and the view models name icons as strings (a Fluent icon's name).</summary>
public static class Symbols
{
    /// <summary>The named icon; a name the icon set doesn't have shows a plain circle.</summary>
    public static FluentIcons.Common.Symbol Parse(string? name) =>
        Enum.TryParse<FluentIcons.Common.Symbol>(name, true, out var s) ? s : FluentIcons.Common.Symbol.Circle;

    public static Control Icon(string symbol, double size, IBrush brush) =>
        new SymbolIcon { Symbol = Parse(symbol), FontSize = size, Foreground = brush };
}

/// <summary>Converters used from XAML and bindings.</summary>
public static class Conv
{
    /// <summary>An icon name (or anything whose text is one) to the icon.</summary>
    public static readonly Avalonia.Data.Converters.IValueConverter Symbol =
        new Avalonia.Data.Converters.FuncValueConverter<object?, FluentIcons.Common.Symbol>(v => Symbols.Parse(v?.ToString()));

    /// <summary>A colour to a brush of it, for rows that carry only the colour.</summary>
    public static readonly Avalonia.Data.Converters.IValueConverter Brush =
        new Avalonia.Data.Converters.FuncValueConverter<Color, IBrush>(c => new SolidColorBrush(c));
}
