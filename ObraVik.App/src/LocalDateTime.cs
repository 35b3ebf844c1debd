/*
 * Turns date values into local-time display text. It uses a year-first pattern when the configured
 * culture name starts with "ja" and a month-first pattern otherwise. The WPF converter sends
 * DateTimeOffset and DateTime values to that formatter and shows an empty string for anything
 * else.
 */
using System.Globalization;
using System.Windows.Data;

namespace ObraVik.App;

internal static class DateTimeDisplay
{
    private static string Format =>
        Localizer.CultureName.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
            ? "yyyy/MM/dd HH:mm"
            : "MM/dd/yyyy HH:mm";

    public static string FormatLocal(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString(Format, CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// DateTime.ToLocalTime treats a value of Unspecified kind as UTC before converting.
    /// </summary>
    public static string FormatLocal(DateTime? value) =>
        value?.ToLocalTime().ToString(Format, CultureInfo.CurrentCulture) ?? "";
}

public sealed class LocalDateTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            DateTimeOffset offset => DateTimeDisplay.FormatLocal(offset),
            DateTime dateTime => DateTimeDisplay.FormatLocal(dateTime),
            _ => "",
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
