/*
 * Two WPF binding converters: one shows an element only when the bound value's text exactly
 * matches the parameter, the other adds a numeric parameter to a numeric value. Neither writes
 * back to the source.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cyvobex.App;

/// <summary>
/// 少量运行时转换器。
/// </summary>
public sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var current = value?.ToString();
        var target = parameter?.ToString();
        // A null value and a null parameter compare equal here, so that case gives Visible.
        return string.Equals(current, target, StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class AddConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var a = value is double d ? d : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        // With no parameter the value passes through unchanged, since 0 is added.
        var b = parameter is null ? 0 : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        return a + b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
