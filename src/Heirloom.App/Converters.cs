using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Heirloom.App;

/// <summary>
/// True, a non-empty string, a positive number or any other non-null value shows; false, null, "" and 0 hide.
/// Bound to a bool property (IsEnabled) it gives the truth itself; Invert flips it.
/// </summary>
public sealed class ShowConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var on = value switch
        {
            bool b => b,
            string s => s.Length > 0,
            int n => n > 0,
            null => false,
            _ => true,
        } != Invert;
        return targetType == typeof(bool) ? on : on ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
