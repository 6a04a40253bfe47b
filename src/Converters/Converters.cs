using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Converters;

// The value converters the XAML names (keys in App.xaml).

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
        => (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => (value is Visibility v && v == Visibility.Visible) != Invert;
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
        => (value is not null) != Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>True shows fully; false dims to the ConverterParameter opacity (0 when none is given).</summary>
public sealed class BoolToOpacityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        double off = double.TryParse(parameter?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0.0;
        return (value is true) != Invert ? 1.0 : off;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class IntGreaterThanZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class IntEqualToZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is int i && i == 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class EmptyStringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>A selected tile gets the accent border (and tint); an unselected one none.</summary>
public sealed class SelectedBorderBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not true)
            return new SolidColorBrush(Colors.Transparent);
        if (Application.Current?.Resources.TryGetValue("AccentFillColorDefaultBrush", out var accent) == true && accent is Brush b)
            return b;
        return new SolidColorBrush(Colors.DodgerBlue);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class SelectedBorderThicknessConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? new Thickness(3) : new Thickness(0);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>Quality score (0–100): green from 70, amber from 40, red below.</summary>
public sealed class ScoreToColorBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        double score = value is IConvertible c ? c.ToDouble(System.Globalization.CultureInfo.InvariantCulture) : 0;
        return new SolidColorBrush(score >= 70 ? Colors.SeaGreen : score >= 40 ? Colors.Orange : Colors.IndianRed);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class StatusToColorBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => new SolidColorBrush(value switch
        {
            PhotoStatus.Keep => Colors.SeaGreen,
            PhotoStatus.Review => Colors.Orange,
            PhotoStatus.Duplicate or PhotoStatus.Similar => Colors.SteelBlue,
            PhotoStatus.Blurry or PhotoStatus.PoorFocus or PhotoStatus.ClosedEyes => Colors.IndianRed,
            _ => Colors.Gray
        });

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class BoolToCheckGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? "\uE73E" : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>True when the value equals the ConverterParameter (radio-style options); back: the parameter when checked.</summary>
public sealed class EqualToParamConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is true ? parameter?.ToString() ?? string.Empty : DependencyProperty.UnsetValue;
}

public sealed class OptionToTooltipConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value?.ToString() ?? string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class BoolToCollapseIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? "\uE70E" : "\uE70D";

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

/// <summary>
/// Splits an album's "start - end" date range. ConverterParameter: start / end give the text,
/// hasEnd gives Visible when there is an end part.
/// </summary>
public sealed class DateRangeSplitterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var parts = (value as string ?? string.Empty).Split(" - ", 2);
        string end = parts.Length > 1 ? parts[1] : string.Empty;
        return (parameter as string) switch
        {
            "end" => end,
            "hasEnd" => end.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            _ => parts[0]
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class ByteArrayToImageConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not byte[] bytes || bytes.Length == 0)
            return null;
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.SetSource(stream.AsRandomAccessStream());
        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public sealed class FileToBitmapImageConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, string language)
        => value is string path && File.Exists(path) ? new BitmapImage(new Uri(path)) : null;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
