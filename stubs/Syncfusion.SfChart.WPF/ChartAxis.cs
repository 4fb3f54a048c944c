// Stands in for the chart axes of Syncfusion.SfChart.WPF (paid, not served here): an axis gives the
// range its series are drawn against (its own Minimum/Maximum where set, else that of the data), the
// labels of its ends and its Header; OpposedPosition puts a vertical axis on the right.
using System.Globalization;
using System.Windows;

namespace Syncfusion.UI.Xaml.Charts;

public abstract class ChartAxis : FrameworkElement
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object),
        typeof(ChartAxis), new PropertyMetadata(null, Redraw));

    public static readonly DependencyProperty OpposedPositionProperty = DependencyProperty.Register(nameof(OpposedPosition),
        typeof(bool), typeof(ChartAxis), new PropertyMetadata(false, Redraw));

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public bool OpposedPosition
    {
        get => (bool)GetValue(OpposedPositionProperty);
        set => SetValue(OpposedPositionProperty, value);
    }

    /// <summary>The chart that draws this axis: its parent, or the chart of the series that holds it.</summary>
    internal SfChart? Chart => LogicalTreeHelper.GetParent(this) switch
    {
        SfChart chart => chart,
        ChartSeries series => series.Chart,
        _ => null,
    };

    protected static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as ChartAxis)?.Chart?.InvalidateVisual();

    /// <summary>The range drawn for these values; a single value or none gets a span around it.</summary>
    internal virtual (double Min, double Max) Range(IEnumerable<double> values)
    {
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (var value in values)
        {
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }
        if (min > max)
            return (0, 1);
        return min == max ? (min - 1, max + 1) : (min, max);
    }

    internal abstract string Label(double value);
}

public class NumericalAxis : ChartAxis
{
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double?),
        typeof(NumericalAxis), new PropertyMetadata(null, Redraw));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double?),
        typeof(NumericalAxis), new PropertyMetadata(null, Redraw));

    public double? Minimum
    {
        get => (double?)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double? Maximum
    {
        get => (double?)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    internal override (double Min, double Max) Range(IEnumerable<double> values)
    {
        var (min, max) = base.Range(values);
        min = Minimum ?? min;
        max = Maximum ?? max;
        return max > min ? (min, max) : (min, min + 1);
    }

    internal override string Label(double value) => value.ToString("G5", CultureInfo.CurrentCulture);
}

/// <summary>An axis of dates: the values are OLE dates (what the series read from DateTime items).</summary>
public class DateTimeAxis : ChartAxis
{
    internal override string Label(double value) =>
        DateTime.FromOADate(value).ToString("g", CultureInfo.CurrentCulture);
}
