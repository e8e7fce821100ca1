using Avalonia.Data.Converters;
using Avalonia.Media;
using Material.Icons;
using MinecraftConnectTool.ViewModels.Pages;
using System;
using System.Globalization;

namespace MinecraftConnectTool.Converters;

/// <summary>The colour of the P2P page's status badge.</summary>
public class BadgeStateToBrushConverter : IValueConverter
{
    private static readonly IBrush Starting = new SolidColorBrush(Color.Parse("#E65100"));
    private static readonly IBrush Running = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#C62828"));

    /// <summary>
    /// Any value other than Running or Error, including null and Starting, falls back to the orange
    /// starting colour.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        BadgeState.Running => Running,
        BadgeState.Error => Error,
        _ => Starting,
    };

    /// <summary>
    /// The badge only displays state, so converting back is never supported.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The icon of the P2P page's status badge.</summary>
public class BadgeStateToIconConverter : IValueConverter
{
    /// <summary>
    /// Same fallback as the brush converter: anything unknown shows the progress clock.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        BadgeState.Running => MaterialIconKind.CheckCircle,
        BadgeState.Error => MaterialIconKind.AlertCircle,
        _ => MaterialIconKind.ProgressClock,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
