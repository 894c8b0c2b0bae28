using System;
using System.Globalization;
using Avalonia.Data.Converters;
using DravaTix.Desktop.Themes;

namespace DravaTix.Desktop.Converters;

/// <summary>
/// App id to app name: the name is the key of the app's theme variant.
/// </summary>
public class AppNameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return ThemePage.GetTheme(value as string ?? string.Empty).Key.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
