/*
 * Draws a horizontal syringe on SyringeCanvas from WPF path geometry: a rounded cap at the left, a
 * barrel, a shaded fill, an optional band marking a planned dispense, seven tick marks and a tip
 * at the right. The fill grows from the tip side toward the cap as the attached syringe's volume
 * rises. Every shape is rebuilt from the canvas's current size, with the fillet, cap and tip
 * widths scaled from its height and clamped to fixed limits. GenerateSyringe drives the redraw and
 * is called on every layout pass and whenever AttachedSyringe changes to a syringe. It runs at
 * most once per 150 ms, and only when the canvas has a nonzero size.
 */
using GeneralServices;
using CalsaLin;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UIComponents
{
    public partial class SyringeVolumeDisplay : UserControl
    {
        public SyringeVolumeDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting this to a Syringe redraws at once through SyringeChanged. Setting it to null
        /// leaves the previous drawing in place.
        /// </summary>
        public static readonly DependencyProperty AttachedSyringeProperty =
            DependencyProperty.Register(nameof(AttachedSyringe), typeof(Syringe), typeof(SyringeVolumeDisplay),
                new PropertyMetadata(null, SyringeChanged));

        public Syringe? AttachedSyringe
        {
            get => (Syringe?)GetValue(AttachedSyringeProperty);
            set => SetValue(AttachedSyringeProperty, value);
        }

        /// <summary>
        /// Fraction of canvas height used as the corner radius; MIN_FILLET and MAX_FILLET bound the
        /// result between 5 and 15.
        /// </summary>
        private const double _edgeRounding = 0.05;
        private const double MIN_FILLET = 5.0;
        private const double MAX_FILLET = 15.0;
        private const double MIN_CAP_WIDTH = 10.0;
        private const double MAX_CAP_WIDTH = 30.0;
        private const int TICK_COUNT = 8;
        /// <summary>
        /// Cap width is 10% of canvas height, clamped to 10–30. The tip uses half that fraction
        /// with the same clamp.
        /// </summary>
        private const double _capWidthPercentage = 0.10;
        private const double _tipHeightPercentage = 0.666;
        private const double _tipWidthPercentage = 0.10;


        /// <summary>
        /// Unix milliseconds of the last redraw that ran, compared with refreshDelay in
        /// GenerateSyringe.
        /// </summary>
        private long lastRefresh = 0; //When did we last do a full refresh (might be skipped)
        private long refreshDelay = 150; //How long to delay between refreshes

        /// <summary>
        /// Layout passes fire often, so this relies on the throttle in GenerateSyringe to avoid
        /// rebuilding every shape each time.
        /// </summary>
        private void MainSyringeControl_LayoutUpdated(object? sender, EventArgs e)
        {
            GenerateSyringe();
        }

        /// <summary>
        /// Example for a 200-high canvas: fillet 10 (200 × 0.05), cap width 20 (200 × 0.10), and
        /// tip width 10 (200 × 0.05, raised to the minimum of 10).
        /// </summary>
        private double GetFillet() => Math.Min(MAX_FILLET, Math.Max(SyringeCanvas.ActualHeight * _edgeRounding, MIN_FILLET));

        private double GetCapWidth() => Math.Min(MAX_CAP_WIDTH, Math.Max(SyringeCanvas.ActualHeight * _capWidthPercentage, MIN_CAP_WIDTH));

        private double GetTipWidth() => Math.Min(MAX_CAP_WIDTH, Math.Max(SyringeCanvas.ActualHeight * _capWidthPercentage * 0.5, MIN_CAP_WIDTH));

        private static void SyringeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not SyringeVolumeDisplay di) return;
            if (e.NewValue is not Syringe newSyringe) return;
            di.GenerateSyringe();
        }

        /// <summary>
        /// Fraction of the barrel to fill, clamped to 0–1. For example, 2.5 of a display maximum of
        /// 10 gives 0.25, and a missing syringe or near-zero volume gives 0.
        /// </summary>
        private double GetFillPercentage()
        {
            if (AttachedSyringe == null || (double)AttachedSyringe.DisplayVolume < double.Epsilon)
                return 0;
            return Math.Min(1.0, Math.Max(0.0, (double)AttachedSyringe.DisplayVolume / AttachedSyringe.DisplayMaxVolume));
        }

        /// <summary>
        /// Start and end of a planned dispense as fractions of DisplayMaxVolume, each 0 when absent
        /// or near zero. GenerateSyringeDispense treats an end of 0 as no dispense.
        /// </summary>
        private double GetTargetStartPercentage()
        {
            if (AttachedSyringe == null || !AttachedSyringe.TargetDispenseStartingVolume.HasValue
                || AttachedSyringe.TargetDispenseStartingVolume.Value < double.Epsilon)
                return 0;
            return Math.Min(1.0, Math.Max(0.0, AttachedSyringe.TargetDispenseStartingVolume.Value / AttachedSyringe.DisplayMaxVolume));

        }

        private double GetTargetEndPercentage()
        {
            if (AttachedSyringe == null || !AttachedSyringe.TargetDispenseEndingVolume.HasValue
                || AttachedSyringe.TargetDispenseEndingVolume.Value < double.Epsilon)
                return 0;
            return Math.Min(1.0, Math.Max(0.0, AttachedSyringe.TargetDispenseEndingVolume.Value / AttachedSyringe.DisplayMaxVolume));

        }

        public void GenerateSyringe(object? value = null)
        {
            try
            {
                // A call inside the 150 ms window is dropped, not queued, and the next layout pass
                // or syringe change does the redraw. lastRefresh is set before drawing, so a draw
                // that throws still starts a new window.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now - lastRefresh < refreshDelay || SyringeCanvas.ActualHeight < double.Epsilon || SyringeCanvas.ActualWidth < double.Epsilon)
                    return; // Must skip, we just did a refresh to recently, or tried to update when the component wasn't actually rendered
                lastRefresh = now; // Record the time of this refresh to avoid race conditions

                GenerateSyringeCap();
                GenerateSyringeTip();
                GenerateSyringeEmpty();
                GenerateSyringeFill(GetFillPercentage());
                GenerateSyringeDispense(GetTargetEndPercentage(), GetTargetStartPercentage());
                SetSyringeTicks();
            }
            catch(Exception ex)
            {
                // Drawing errors are logged rather than rethrown, so a failed draw leaves whatever
                // shapes were already set.
                ErrorLogger.Critical("Error trying to draw syringe", ex, "UI");
            }
        }

        /// <summary>
        /// Places seven ticks at eighths of the barrel span, from the cap's right edge (2·fillet +
        /// capWidth) to the tip's left edge. On a 300 × 200 canvas that span is 40 to 280, so tick
        /// 4 sits at 160. The middle tick is tallest (3 × capWidth), the quarter ticks are 2.5× and
        /// the eighth ticks 2×, all rising from capWidth above the bottom. Index 0 of ticks is
        /// unused.
        /// </summary>
        private void SetSyringeTicks()
        {

            const double tickHeight1 = 2;
            const double tickHeight2 = 2.5;
            const double tickHeight3 = 3;
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double xStart = 2 * fillet + capWidth;
            double xEnd = SyringeCanvas.ActualWidth - GetTipWidth() - fillet;
            double xDistance = xEnd - xStart;

            double yEnd = SyringeCanvas.ActualHeight - capWidth;
            double[] ticks = new double[TICK_COUNT];
            for(int i = 1; i < TICK_COUNT; i++)
            {
                ticks[i] = xStart + xDistance * ((double)i / TICK_COUNT);
            }
            Fill1TickPath.Data = GenerateTickPath(ticks[1], yEnd, capWidth * tickHeight1);
            Fill2TickPath.Data = GenerateTickPath(ticks[2], yEnd, capWidth * tickHeight2);
            Fill3TickPath.Data = GenerateTickPath(ticks[3], yEnd, capWidth * tickHeight1);
            Fill4TickPath.Data = GenerateTickPath(ticks[4], yEnd, capWidth * tickHeight3);
            Fill5TickPath.Data = GenerateTickPath(ticks[5], yEnd, capWidth * tickHeight1);
            Fill6TickPath.Data = GenerateTickPath(ticks[6], yEnd, capWidth * tickHeight2);
            Fill7TickPath.Data = GenerateTickPath(ticks[7], yEnd, capWidth * tickHeight1);
        }

        private static System.Windows.Media.Geometry GenerateTickPath(double x, double y, double height)
        {
            // A relative move to the base point, then a vertical line upward. Invariant formatting
            // writes decimals with dots so they cannot be confused with the comma between
            // coordinates.
            string data = FormattableString.Invariant($"m {x},{y} v -{height}");
            return System.Windows.Media.Geometry.Parse(data);
        }

        /// <summary>
        /// Rounded rectangle spanning the full canvas height and 2·fillet + capWidth wide, which is
        /// exactly where the barrel and ticks begin.
        /// </summary>
        private void GenerateSyringeCap()
        {
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double linEnd = SyringeCanvas.ActualHeight - fillet;
            string pathData = FormattableString.Invariant($"m {fillet},0 h {capWidth} a {fillet},{fillet} 0 0 1 {fillet},{fillet} V {linEnd} ") +
                                FormattableString.Invariant($"a {fillet},{fillet} 0 0 1 -{fillet},{fillet} H {fillet} A {fillet},{fillet} 0 0 1 0.5,{linEnd} V {fillet} A {fillet},{fillet} 0 0 1 {fillet},0.5 Z");
            SyringeCapPath.Data = System.Windows.Media.Geometry.Parse(pathData);
        }

        /// <summary>
        /// The value named startY is the horizontal start and startX the vertical one. The tip
        /// spans y from 2·capWidth to height − 2·capWidth and ends at the canvas's right edge.
        /// </summary>
        private void GenerateSyringeTip()
        {
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double tipWidth = GetTipWidth();
            double linHeight = SyringeCanvas.ActualHeight - 2 * fillet - 4 * capWidth;
            double startY = SyringeCanvas.ActualWidth - tipWidth - fillet;
            double startX = 2 * capWidth;
            string data = FormattableString.Invariant($"m {startY},{startX} h {tipWidth} a {fillet},{fillet} 0 0 1 {fillet},{fillet} v {linHeight} ") +
                            FormattableString.Invariant($"a {fillet},{fillet} 0 0 1 -{fillet},{fillet} h -{tipWidth} z");
            SyringeTipPath.Data = System.Windows.Media.Geometry.Parse(data);
        }

        /// <summary>
        /// Outline of the whole barrel from y = capWidth to height − capWidth, ending at width −
        /// tipWidth where the tip begins. The fill and dispense paths draw over the same span.
        /// </summary>
        private void GenerateSyringeEmpty()
        {
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double tipWidth = GetTipWidth();
            double linHeight = SyringeCanvas.ActualHeight - 2 * fillet - 2 * capWidth;
            double startY = 2 * fillet + capWidth;
            double linWidth = SyringeCanvas.ActualWidth - tipWidth - fillet;
            string data = FormattableString.Invariant($"M {startY},{capWidth} H {linWidth} a {fillet},{fillet} 0 0 1 {fillet},{fillet} v {linHeight} a {fillet},{fillet} 0 0 1 -{fillet},{fillet} H {2*capWidth} Z");
            EmptySyringePath.Data = System.Windows.Media.Geometry.Parse(data);
        }

        private void GenerateSyringeFill(double percentageFull)
        {
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double linHeight = Math.Max(SyringeCanvas.ActualHeight - 2 * fillet - 2 * capWidth, 1.0);
            double startY = 2 * fillet + capWidth;
            double fillLength = SyringeCanvas.ActualWidth - GetTipWidth() - fillet;
            double emptyLength = fillLength - startY;
            // The left edge moves from the tip side toward the cap as percentageFull rises. With a
            // barrel from 40 to 280, a fill of 0.25 gives startX = 40 + 240 × 0.75 = 220.
            double startX = Math.Max(startY + (emptyLength - emptyLength * percentageFull), 0.00);
            string data = FormattableString.Invariant($"M {startX},{capWidth} H {fillLength} a {fillet},{fillet} 0 0 1 {fillet},{fillet} v {linHeight} a {fillet},{fillet} 0 0 1 -{fillet},{fillet} H {startX} Z");
            SyringeFillPath.Data = System.Windows.Media.Geometry.Parse(data);
        }

        /// <summary>
        /// Draws a plain rectangle between the end fraction (target) and the start fraction
        /// (remaining). On a 40–280 barrel, an end of 0.25 and a start of 0.75 span x from 220 down
        /// to 100. The band is hidden when the two are equal or the end is 0.
        /// </summary>
        private void GenerateSyringeDispense(double target, double remaining)
        {
            if(Math.Abs(target - remaining) < double.Epsilon || Math.Abs(target) < double.Epsilon) {
                SyringeDispensePath.Visibility = Visibility.Collapsed;
                return;
            }
            else {
                SyringeDispensePath.Visibility = Visibility.Visible;
            }
            double fillet = GetFillet();
            double capWidth = GetCapWidth();
            double linHeight = SyringeCanvas.ActualHeight - 2 * capWidth;
            double startY = 2 * fillet + capWidth;
            double syringeFillEnd = SyringeCanvas.ActualWidth - GetTipWidth() - fillet;
            double precedingEmptyLength = syringeFillEnd - startY;
            double startX = startY + (precedingEmptyLength - precedingEmptyLength * target);
            double endX = startY + (precedingEmptyLength - precedingEmptyLength * remaining);
            string data = FormattableString.Invariant($"M {startX},{capWidth} H {endX} v {linHeight} H {startX} Z");
            SyringeDispensePath.Data = System.Windows.Media.Geometry.Parse(data);
        }
    }
}
