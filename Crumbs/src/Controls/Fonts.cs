using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crumbs.Controls;

/// <summary>Text for controls that draw their own: the app's two font families, from App.axaml.</summary>
public static class Fonts
{
    /// <summary>The display face, for big numbers and the brand.</summary>
    public static FontFamily Display => Resource("DisplayFont");

    private static FontFamily Ui => Resource("UiFont");

    /// <summary>One line of text, laid out for drawing; the UI face unless another is given.</summary>
    public static FormattedText Text(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal, FontFamily? family = null) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(family ?? Ui, FontStyle.Normal, weight), size, brush);

    // Outside the app, or before its resources load, the platform's default face is used.
    private static FontFamily Resource(string key) =>
        Application.Current?.TryFindResource(key, out var value) == true && value is FontFamily f ? f : FontFamily.Default;
}
