// Stands in for the chart series of Syncfusion.SfChart.WPF (paid, not served here): a series reads one
// point per item of its ItemsSource (x and y through XBindingPath and YBindingPath) and its chart draws
// them again whenever the collection changes (and whenever an item changes, with ListenPropertyChange).
// Interior is the series' colour. The stand-in shows no tooltips or trackball: ShowTooltip and
// ShowTrackballInfo are kept only for the callers that set them.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

namespace Syncfusion.UI.Xaml.Charts;

public class ChartSeriesCollection : ObservableCollection<ChartSeries>
{
}

public abstract class ChartSeries : FrameworkElement
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object),
        typeof(ChartSeries), new PropertyMetadata(null, (d, e) => ((ChartSeries)d).ItemsSourceChanged(e.OldValue, e.NewValue)));

    public static readonly DependencyProperty XBindingPathProperty = Register(nameof(XBindingPath), typeof(string), null);
    public static readonly DependencyProperty YBindingPathProperty = Register(nameof(YBindingPath), typeof(string), null);
    public static readonly DependencyProperty InteriorProperty = Register(nameof(Interior), typeof(Brush), null);
    public static readonly DependencyProperty StrokeThicknessProperty = Register(nameof(StrokeThickness), typeof(double), 1.0);
    public static readonly DependencyProperty IsSeriesVisibleProperty = Register(nameof(IsSeriesVisible), typeof(bool), true);
    public static readonly DependencyProperty EnableAntiAliasingProperty = Register(nameof(EnableAntiAliasing), typeof(bool), false);
    public static readonly DependencyProperty ShowTooltipProperty = Register(nameof(ShowTooltip), typeof(bool), false);
    public static readonly DependencyProperty ShowTrackballInfoProperty = Register(nameof(ShowTrackballInfo), typeof(bool), false);

    public static readonly DependencyProperty ListenPropertyChangeProperty = DependencyProperty.Register(nameof(ListenPropertyChange),
        typeof(bool), typeof(ChartSeries), new PropertyMetadata(false, (d, e) => ((ChartSeries)d).WatchItems()));

    private static DependencyProperty Register(string name, Type type, object? defaultValue) =>
        DependencyProperty.Register(name, type, typeof(ChartSeries), new PropertyMetadata(defaultValue, (d, e) => ((ChartSeries)d).Redraw()));

    public object ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string XBindingPath
    {
        get => (string)GetValue(XBindingPathProperty);
        set => SetValue(XBindingPathProperty, value);
    }

    public string YBindingPath
    {
        get => (string)GetValue(YBindingPathProperty);
        set => SetValue(YBindingPathProperty, value);
    }

    public Brush Interior
    {
        get => (Brush)GetValue(InteriorProperty);
        set => SetValue(InteriorProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public bool IsSeriesVisible
    {
        get => (bool)GetValue(IsSeriesVisibleProperty);
        set => SetValue(IsSeriesVisibleProperty, value);
    }

    public bool EnableAntiAliasing
    {
        get => (bool)GetValue(EnableAntiAliasingProperty);
        set => SetValue(EnableAntiAliasingProperty, value);
    }

    public bool ShowTooltip
    {
        get => (bool)GetValue(ShowTooltipProperty);
        set => SetValue(ShowTooltipProperty, value);
    }

    public bool ShowTrackballInfo
    {
        get => (bool)GetValue(ShowTrackballInfoProperty);
        set => SetValue(ShowTrackballInfoProperty, value);
    }

    public bool ListenPropertyChange
    {
        get => (bool)GetValue(ListenPropertyChangeProperty);
        set => SetValue(ListenPropertyChangeProperty, value);
    }

    internal SfChart? Chart => LogicalTreeHelper.GetParent(this) as SfChart;

    private readonly HashSet<INotifyPropertyChanged> watched = [];

    protected void Redraw() => Chart?.InvalidateVisual();

    private void ItemsSourceChanged(object oldValue, object newValue)
    {
        if (oldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= ItemsChanged;
        if (newValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += ItemsChanged;
        WatchItems();
        Redraw();
    }

    private void ItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (ListenPropertyChange)
        {
            if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
            {
                foreach (var item in e.OldItems?.OfType<INotifyPropertyChanged>() ?? [])
                    if (watched.Remove(item))
                        item.PropertyChanged -= ItemChanged;
                foreach (var item in e.NewItems?.OfType<INotifyPropertyChanged>() ?? [])
                    if (watched.Add(item))
                        item.PropertyChanged += ItemChanged;
            }
            else
                WatchItems();
        }
        Redraw();
    }

    /// <summary>Watches every item for changes while ListenPropertyChange is on, and none while it is off.</summary>
    private void WatchItems()
    {
        foreach (var item in watched)
            item.PropertyChanged -= ItemChanged;
        watched.Clear();
        if (!ListenPropertyChange || ItemsSource is not IEnumerable items)
            return;
        foreach (var item in items.OfType<INotifyPropertyChanged>())
            if (watched.Add(item))
                item.PropertyChanged += ItemChanged;
    }

    private void ItemChanged(object? sender, PropertyChangedEventArgs e) => Redraw();

    /// <summary>One point per item whose y reads as a number; an item without an x path is placed at its index.</summary>
    internal List<Point> ReadPoints()
    {
        var points = new List<Point>();
        if (ItemsSource is not IEnumerable items)
            return points;
        var index = 0;
        foreach (var item in items)
        {
            var x = string.IsNullOrEmpty(XBindingPath) ? index : ItemValueReader.Read(item, XBindingPath);
            var y = ItemValueReader.Read(item, YBindingPath);
            if (x is double xv && y is double yv && double.IsFinite(xv) && double.IsFinite(yv))
                points.Add(new Point(xv, yv));
            index++;
        }
        return points;
    }

    /// <summary>Draws the points, already in screen units, in the given colour; baseline is the screen y of value 0.</summary>
    internal abstract void Render(DrawingContext dc, IReadOnlyList<Point> points, double baseline, Brush brush);
}

/// <summary>A series drawn against the chart's axes; YAxis, where set, replaces the chart's vertical axis.</summary>
public abstract class CartesianSeries : ChartSeries
{
    public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(nameof(YAxis), typeof(ChartAxis),
        typeof(CartesianSeries), new PropertyMetadata(null, YAxisChanged));

    public ChartAxis YAxis
    {
        get => (ChartAxis)GetValue(YAxisProperty);
        set => SetValue(YAxisProperty, value);
    }

    protected override IEnumerator LogicalChildren => (YAxis == null ? Array.Empty<object>() : [YAxis]).GetEnumerator();

    private static void YAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var series = (CartesianSeries)d;
        if (e.OldValue is ChartAxis oldAxis)
            series.RemoveLogicalChild(oldAxis);
        if (e.NewValue is ChartAxis newAxis)
            series.AddLogicalChild(newAxis);
        series.Redraw();
    }
}

/// <summary>A line through the points. With many more points than pixels, each pixel column keeps
/// its first, lowest, highest and last point; without EnableAntiAliasing the line is drawn aliased.</summary>
public class FastLineBitmapSeries : CartesianSeries
{
    internal override void Render(DrawingContext dc, IReadOnlyList<Point> points, double baseline, Brush brush)
    {
        if (points.Count < 2 || StrokeThickness <= 0)
            return;
        var line = points.Count > 2 * (points[^1].X - points[0].X) ? PerColumn(points) : points;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(line[0], false, false);
            context.PolyLineTo(line.Skip(1).ToList(), true, false);
        }
        var drawing = new DrawingGroup();
        RenderOptions.SetEdgeMode(drawing, EnableAntiAliasing ? EdgeMode.Unspecified : EdgeMode.Aliased);
        using (var context = drawing.Open())
            context.DrawGeometry(null, new Pen(brush, StrokeThickness), geometry);
        dc.DrawDrawing(drawing);
    }

    private static List<Point> PerColumn(IReadOnlyList<Point> points)
    {
        var kept = new List<Point>();
        for (var i = 0; i < points.Count;)
        {
            var column = Math.Floor(points[i].X);
            double first = points[i].Y, low = first, high = first, last = first;
            var j = i + 1;
            for (; j < points.Count && Math.Floor(points[j].X) == column; j++)
            {
                last = points[j].Y;
                low = Math.Min(low, last);
                high = Math.Max(high, last);
            }
            kept.Add(new Point(column, first));
            if (high > low)
            {
                kept.Add(new Point(column, low));
                kept.Add(new Point(column, high));
            }
            kept.Add(new Point(column, last));
            i = j;
        }
        return kept;
    }
}

/// <summary>The area between a smooth curve through the points and the zero line, filled with Interior.</summary>
public class SplineAreaSeries : CartesianSeries
{
    internal override void Render(DrawingContext dc, IReadOnlyList<Point> points, double baseline, Brush brush)
    {
        if (points.Count < 2)
            return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0].X, baseline), true, true);
            context.LineTo(points[0], false, false);
            // Catmull-Rom curve through the points, as cubic Bezier segments.
            for (var i = 0; i < points.Count - 1; i++)
            {
                Point p0 = points[Math.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1], p3 = points[Math.Min(i + 2, points.Count - 1)];
                context.BezierTo(new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6),
                    new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6), p2, true, false);
            }
            context.LineTo(new Point(points[^1].X, baseline), false, false);
        }
        dc.DrawGeometry(brush, null, geometry);
    }
}
