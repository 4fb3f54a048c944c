/*
 * Overlay control that forwards three bool dependency properties, X inversion, Y inversion and X/Y
 * swap, to the StageControlOverlayViewModel in its DataContext. All three share one change
 * callback, which tells them apart by property name and sets the matching view-model flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for StageControlOverlay.xaml
    /// </summary>
    public partial class StageControlOverlay : UserControl
    {
        #region IsInvertedY
        /// <summary>
        /// Defaults to false; each change goes to SetAxisInversion and ends up in the view model's
        /// IsInvertedX.
        /// </summary>
        public static readonly DependencyProperty IsXAxisInvertedProperty =
            DependencyProperty.Register(nameof(IsXAxisInverted), typeof(bool), typeof(StageControlOverlay),
                new PropertyMetadata(false, SetAxisInversion));

        public bool IsXAxisInverted
        {
            get => (bool)GetValue(IsXAxisInvertedProperty);
            set => SetValue(IsXAxisInvertedProperty, value);
        }

        /// <summary>
        /// Defaults to false and is forwarded to IsInvertedY.
        /// </summary>
        public static readonly DependencyProperty IsYAxisInvertedProperty =
            DependencyProperty.Register(nameof(IsYAxisInverted), typeof(bool), typeof(StageControlOverlay),
                new PropertyMetadata(false, SetAxisInversion));

        public bool IsYAxisInverted
        {
            get => (bool)GetValue(IsYAxisInvertedProperty);
            set => SetValue(IsYAxisInvertedProperty, value);
        }

        /// <summary>
        /// Defaults to false and is forwarded to IsSwappedXY.
        /// </summary>
        public static readonly DependencyProperty IsXYSwappedProperty =
            DependencyProperty.Register(nameof(IsXYSwapped), typeof(bool), typeof(StageControlOverlay),
                new PropertyMetadata(false, SetAxisInversion));

        public bool IsXYSwapped
        {
            get => (bool)GetValue(IsXYSwappedProperty);
            set => SetValue(IsXYSwappedProperty, value);
        }
        /// <summary>
        /// This runs only when a value changes, so a value set while DataContext is not yet the
        /// view model is not passed on by this callback.
        /// </summary>
        static void SetAxisInversion(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Return if what's being inverted isn't a StageControl or has no DataContext
            if (obj is not StageControlOverlay control || control.DataContext is not StageControlOverlayViewModel context)
                return;

            // For example, setting IsYAxisInverted to true skips the first branch, matches the
            // second and sets context.IsInvertedY to true, leaving the other two flags as they
            // were.
            if (e.Property.Name == nameof(IsXAxisInverted) && e.NewValue is bool invertedXOrNull)
                context.IsInvertedX = invertedXOrNull;
            else if (e.Property.Name == nameof(IsYAxisInverted) && e.NewValue is bool invertedYOrNull)
                context.IsInvertedY = invertedYOrNull;
            else if (e.Property.Name == nameof(IsXYSwapped) && e.NewValue is bool swappedXYOrNull)
                context.IsSwappedXY = swappedXYOrNull;
        }

        #endregion
        public StageControlOverlay()
        {
            InitializeComponent();
        }
    }
}
