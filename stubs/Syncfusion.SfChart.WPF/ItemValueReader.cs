// Part of the stand-in for Syncfusion.SfChart.WPF (paid, not served here); it also gives the namespace
// Syncfusion.Windows.Shared, which Autobench's code imports. Reads a chart item's value through a
// binding path ("Date", "Point.Y") and turns it into a number: DateTime as an OLE date, numbers as they
// are, anything else as no value.
using System.Collections.Concurrent;
using System.Reflection;

namespace Syncfusion.Windows.Shared;

internal static class ItemValueReader
{
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();

    public static double? Read(object? item, string? path)
    {
        if (string.IsNullOrEmpty(path))
            return ToDouble(item);
        foreach (var name in path.Split('.'))
        {
            if (item == null)
                return null;
            var property = Properties.GetOrAdd((item.GetType(), name), key => key.Item1.GetProperty(key.Item2));
            item = property?.GetValue(item);
        }
        return ToDouble(item);
    }

    private static double? ToDouble(object? value) => value switch
    {
        DateTime date => date.ToOADate(),
        DateTimeOffset date => date.LocalDateTime.ToOADate(),
        TimeSpan span => span.TotalDays,
        IConvertible and not string => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
        _ => null,
    };
}
