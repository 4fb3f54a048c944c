// Stands in for SfChart of Syncfusion.SfChart.WPF (paid, not served here): a plain WPF element that
// draws its series (the content of the element in XAML) against a horizontal PrimaryAxis and a
// vertical SecondaryAxis (or a series' own YAxis), with each axis' end values and header. Series and
// axes are its logical children, so they take its DataContext. A series without Interior gets a
// colour of its own.
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Charts")]

namespace Syncfusion.UI.Xaml.Charts;

[ContentProperty(nameof(Series))]
public class SfChart : FrameworkElement
{
    public static readonly DependencyProperty PrimaryAxisProperty = DependencyProperty.Register(nameof(PrimaryAxis), typeof(ChartAxis),
        typeof(SfChart), new PropertyMetadata(null, AxisChanged));

    public static readonly DependencyProperty SecondaryAxisProperty = DependencyProperty.Register(nameof(SecondaryAxis), typeof(ChartAxis),
        typeof(SfChart), new PropertyMetadata(null, AxisChanged));

    private static readonly Brush[] Palette = [.. new[] { "#1E88E5", "#E53935", "#43A047", "#FB8C00", "#8E24AA", "#00ACC1" }
        .Select(colour => (Brush)new BrushConverter().ConvertFrom(colour)!)];

    private const double AxisMargin = 48, TextSize = 11;

    private readonly List<ChartSeries> attached = [];
    private readonly NumericalAxis defaultXAxis = new(), defaultYAxis = new();

    public SfChart()
    {
        Series = [];
        Series.CollectionChanged += SeriesChanged;
    }

    public ChartSeriesCollection Series { get; }

    public ChartAxis PrimaryAxis
    {
        get => (ChartAxis)GetValue(PrimaryAxisProperty);
        set => SetValue(PrimaryAxisProperty, value);
    }

    public ChartAxis SecondaryAxis
    {
        get => (ChartAxis)GetValue(SecondaryAxisProperty);
        set => SetValue(SecondaryAxisProperty, value);
    }

    protected override IEnumerator LogicalChildren =>
        attached.Cast<object>().Concat(new object[] { PrimaryAxis, SecondaryAxis }.Where(axis => axis != null)).GetEnumerator();

    private static void AxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (SfChart)d;
        if (e.OldValue is ChartAxis oldAxis)
            chart.RemoveLogicalChild(oldAxis);
        if (e.NewValue is ChartAxis newAxis)
            chart.AddLogicalChild(newAxis);
        chart.InvalidateVisual();
    }

    /// <summary>Makes the series in the collection (and only those) logical children, whatever the change.</summary>
    private void SeriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var series in attached.Except(Series).ToList())
        {
            attached.Remove(series);
            RemoveLogicalChild(series);
        }
        foreach (var series in Series.Except(attached).ToList())
        {
            attached.Add(series);
            AddLogicalChild(series);
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var xAxis = PrimaryAxis ?? defaultXAxis;
        var drawn = Series.Select((series, index) => (Series: series, Index: index))
            .Where(s => s.Series.IsSeriesVisible)
            .Select(s => (s.Series, Points: s.Series.ReadPoints(), YAxis: YAxisOf(s.Series),
                Brush: s.Series.Interior ?? Palette[s.Index % Palette.Length]))
            .ToList();
        var yAxes = drawn.Select(d => d.YAxis).Prepend(SecondaryAxis ?? defaultYAxis).Distinct().ToList();

        var plot = new Rect(AxisMargin, TextSize * 2, ActualWidth - AxisMargin * (yAxes.Any(axis => axis.OpposedPosition) ? 2 : 1.25),
            ActualHeight - TextSize * 5);
        if (plot.Width <= 0 || plot.Height <= 0)
            return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var axisPen = new Pen(Brushes.Gray, 1);

        var (xMin, xMax) = xAxis.Range(drawn.SelectMany(d => d.Points).Select(p => p.X));
        dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
        DrawText(dc, xAxis.Label(xMin), plot.Left, plot.Bottom + 2, 0);
        DrawText(dc, xAxis.Label(xMax), plot.Right, plot.Bottom + 2, 1);
        DrawText(dc, xAxis.Header, plot.Left + plot.Width / 2, plot.Bottom + TextSize * 1.6, 0.5);

        var yRanges = new Dictionary<ChartAxis, (double Min, double Max)>();
        foreach (var axis in yAxes)
        {
            var range = axis.Range(drawn.Where(d => d.YAxis == axis).SelectMany(d => d.Points).Select(p => p.Y));
            yRanges[axis] = range;
            var x = axis.OpposedPosition ? plot.Right : plot.Left;
            var align = axis.OpposedPosition ? 0 : 1;
            var offset = axis.OpposedPosition ? 3 : -3;
            dc.DrawLine(axisPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            DrawText(dc, axis.Label(range.Max), x + offset, plot.Top - TextSize / 2, align);
            DrawText(dc, axis.Label(range.Min), x + offset, plot.Bottom - TextSize, align);
            DrawText(dc, axis.Header, x, 0, axis.OpposedPosition ? 1 : 0);
        }

        dc.PushClip(new RectangleGeometry(plot));
        foreach (var (series, points, yAxis, brush) in drawn)
        {
            var (yMin, yMax) = yRanges[yAxis];
            double ScreenX(double x) => plot.Left + (x - xMin) / (xMax - xMin) * plot.Width;
            double ScreenY(double y) => plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height;
            var screen = points.Select(p => new Point(ScreenX(p.X), ScreenY(p.Y))).ToList();
            series.Render(dc, screen, ScreenY(Math.Clamp(0, yMin, yMax)), brush);
        }
        dc.Pop();
    }

    private ChartAxis YAxisOf(ChartSeries series) =>
        (series as CartesianSeries)?.YAxis ?? SecondaryAxis ?? defaultYAxis;

    /// <summary>Writes text at x, aligned by its left edge (0), middle (0.5) or right edge (1).</summary>
    private void DrawText(DrawingContext dc, object? content, double x, double y, double align)
    {
        if (content?.ToString() is not { Length: > 0 } text)
            return;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily.Source), TextSize, SystemColors.ControlTextBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, new Point(x - formatted.Width * align, y));
    }
}
