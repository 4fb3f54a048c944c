/*
 * Declares four dependency properties on a user control so that XAML bindings and styles can set
 * an autostretch range, an image bit depth and a bit-depth scale. The CLR properties only wrap
 * GetValue and SetValue, and nothing in this code-behind derives one value from another.
 */
using PixelShaders;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for AutoStageStepImageView.xaml
    /// </summary>
    public partial class AutoStageStepImageView : UserControl
    {
        /// <summary>
        /// Lower end of the autostretch range, 0 unless set.
        /// </summary>
        public static readonly DependencyProperty AutostretchMinimumProperty
            = DependencyProperty.Register(nameof(AutostretchMinimum), typeof(int), typeof(AutoStageStepImageView), new PropertyMetadata(0));

        /// <summary>
        /// Upper end defaults to 65535, the largest 16-bit unsigned value, so an unset range spans
        /// the full 16-bit scale.
        /// </summary>
        public static readonly DependencyProperty AutostretchMaximumProperty
            = DependencyProperty.Register(nameof(AutostretchMaximum), typeof(int), typeof(AutoStageStepImageView), new PropertyMetadata(65535));

        /// <summary>
        /// Defaults to 14, which is independent of the 65535 stretch default above.
        /// </summary>
        public static readonly DependencyProperty ImageBitDepthProperty
            = DependencyProperty.Register(nameof(ImageBitDepth), typeof(short), typeof(AutoStageStepImageView), new PropertyMetadata((short)14));

        /// <summary>
        /// Registered without a default value, so WPF falls back to the double default of 0.0 until
        /// something sets it.
        /// </summary>
        public static readonly DependencyProperty ImageBitDepthScaleProperty
            = DependencyProperty.Register(nameof(ImageBitDepthScale), typeof(double), typeof(AutoStageStepImageView), new PropertyMetadata());

        public AutoStageStepImageView()
        {
            InitializeComponent();
        }

        public int AutostretchMinimum
        {
            get => (int)GetValue(AutostretchMinimumProperty);
            set => SetValue(AutostretchMinimumProperty, value);
        }

        public int AutostretchMaximum
        {
            get => (int)GetValue(AutostretchMaximumProperty);
            set => SetValue(AutostretchMaximumProperty, value);
        }

        public short ImageBitDepth
        {
            get => (short)GetValue(ImageBitDepthProperty);
            set => SetValue(ImageBitDepthProperty, value);
        }

        public double ImageBitDepthScale
        {
            get => (double)GetValue(ImageBitDepthScaleProperty);
            set => SetValue(ImageBitDepthScaleProperty, value);
        }
    }
}
