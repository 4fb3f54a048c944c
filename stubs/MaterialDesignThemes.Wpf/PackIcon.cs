// Stands in for PackIcon of MaterialDesignThemes.Wpf (not served here): a plain WPF control that
// draws its Kind as a simple glyph in its Foreground brush, scaled to its size: an arrow or mark for
// the kinds that are one, else in a ring the number of a Numeric kind or the initials of the kind's
// name (struck through for the "...Off" kinds); a value that names no kind draws a dot.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind),
        typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static readonly Dictionary<PackIconKind, string> Marks = new()
    {
        [PackIconKind.ArrowBottomRightThin] = "\u2198",
        [PackIconKind.ArrowLeftRightBold] = "\u2194",
        [PackIconKind.ArrowRightThin] = "\u2192",
        [PackIconKind.ArrowsVertical] = "\u2195",
        [PackIconKind.ArrowTopRightThin] = "\u2197",
        [PackIconKind.ArrowULeftTop] = "\u21B6",
        [PackIconKind.ArrowUpBold] = "\u2191",
        [PackIconKind.RotateLeft] = "\u21BA",
    };

    protected override Size MeasureOverride(Size constraint) =>
        new(Math.Min(16, constraint.Width), Math.Min(16, constraint.Height));

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty)
            InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
            return;
        var brush = Foreground ?? SystemColors.ControlTextBrush;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        // Transparent fill so that the whole square takes mouse clicks and tooltips.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        var name = Enum.IsDefined(Kind) ? Kind.ToString() : null;
        if (name == null)
        {
            dc.DrawEllipse(brush, null, centre, side / 5, side / 5);
            return;
        }

        var ring = new Pen(brush, Math.Max(1, side / 12));
        string glyph;
        double emSize;
        if (Marks.TryGetValue(Kind, out var mark))
        {
            glyph = mark;
            emSize = side * 0.9;
        }
        else
        {
            dc.DrawEllipse(null, ring, centre, side / 2 - ring.Thickness / 2, side / 2 - ring.Thickness / 2);
            if (name.StartsWith("Numeric"))
                glyph = new string(name.Where(char.IsDigit).ToArray()) + (name.Contains("Plus") ? "+" : "");
            else if (name.EndsWith("Circle"))
                glyph = name.StartsWith("Check") ? "\u2713" : "\u2715";
            else
                glyph = new string(name.Where(char.IsUpper).Take(2).ToArray());
            emSize = side * (glyph.Length > 1 ? 0.42 : 0.6);
        }

        var text = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), emSize, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height / 2));

        if (name.EndsWith("Off"))
            dc.DrawLine(ring, new Point(centre.X - side * 0.35, centre.Y - side * 0.35), new Point(centre.X + side * 0.35, centre.Y + side * 0.35));
    }
}
