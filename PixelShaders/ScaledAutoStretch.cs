using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PixelShaders
{
    /// <summary>
    /// Stretch variant that adds BitDepth (c4) and BitDepthScale (c5) to Min (c0) and Max (c1).
    /// Every numeric property rejects values above max_bitdepth.
    /// </summary>
    public class ScaledAutoStretch : ShaderEffect
    {
        private static PixelShader MakePixelShader()
        {
            return new PixelShader() { UriSource = new Uri(@"pack://application:,,,/PixelShaders;component/ScaledAutoStretch.ps", UriKind.RelativeOrAbsolute) };
        }

        static private readonly PixelShader _pixelShader = MakePixelShader();

        /// <summary>
        /// 2^16 = 65536. This is the upper limit shared by all four coerce callbacks.
        /// </summary>
        internal static uint max_bitdepth = (uint)(Math.Pow(2, 16));

        public ScaledAutoStretch()
        {
            PixelShader = _pixelShader;

            // Update each DependencyProperty that's registered with a shader register. This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(MaxPixelFactorProperty);
            UpdateShaderValue(MinPixelFactorProperty);
            UpdateShaderValue(BitDepthScaleProperty);
            UpdateShaderValue(BitDepthProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly
            DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty(
                    "Input",                       // name of the property
                    typeof(ScaledAutoStretch),          // owner of the property
                    0);                            // register it is mapped to

        public double MinPixelFactor
        {
            // Scale (as defined from the Mask) factor when applying to the main image
            get { return (double)GetValue(MinPixelFactorProperty); }
            set { SetValue(MinPixelFactorProperty, value); }
        }

        public static readonly DependencyProperty MinPixelFactorProperty =
            DependencyProperty.Register("MinPixelFactor",           // property name
                typeof(double),             // property type    
                typeof(ScaledAutoStretch),      // property owner
                                    // default property metadata (used for WPF designer)
                new UIPropertyMetadata(200.0, PixelShaderConstantCallback(0), new CoerceValueCallback(CoerceMinPixelFactor)));

        /// <summary>
        /// The comparison uses the value truncated to uint, so 65536.9 passes as 65536 while 65537
        /// is rejected. A rejected value keeps the current MinPixelFactor.
        /// </summary>
        private static object CoerceMinPixelFactor(DependencyObject d, object value)
        {
            ScaledAutoStretch effect = (ScaledAutoStretch)d;

            double pixelfactor = (double)value;
            if ((uint)pixelfactor > max_bitdepth)
            {
                return effect.MinPixelFactor;
            }
            return pixelfactor;
        }

        public double MaxPixelFactor
        {
            // Scale (as defined from the Mask) factor when applying to the main image
            get { return (double)GetValue(MaxPixelFactorProperty); }
            set { SetValue(MaxPixelFactorProperty, value); }
        }

        public static readonly DependencyProperty MaxPixelFactorProperty =
            DependencyProperty.Register("MaxPixelFactor",           // property name
                typeof(double),             // property type    
                typeof(ScaledAutoStretch),      // property owner
                                    // default property metadata (used for WPF designer)
                new UIPropertyMetadata(5000.0, PixelShaderConstantCallback(1), new CoerceValueCallback(CoerceMaxPixelFactor)));

        /// <summary>
        /// Same rule as for Min. The check is made independently, so Max is never compared to Min.
        /// </summary>
        private static object CoerceMaxPixelFactor(DependencyObject d, object value)
        {
            ScaledAutoStretch effect = (ScaledAutoStretch)d;

            double pixelfactor = (double)value;
            if ((uint)pixelfactor > max_bitdepth)
            {
                return effect.MaxPixelFactor;
            }
            return pixelfactor;
        }

        public double BitDepth
        {
            // Actual original bit depth, ie 12 to 16
            get { return (double)GetValue(BitDepthProperty); }
            set { SetValue(BitDepthProperty, value); }
        }

        /// <summary>
        /// Default 12.0, sent to c4. It pairs with the BitDepthScale default, since 2^12 = 4096.
        /// </summary>
        public static readonly DependencyProperty BitDepthProperty =
            DependencyProperty.Register("BitDepth",           // property name
                typeof(double),             // property type    
                typeof(ScaledAutoStretch),      // property owner
                                    // default property metadata (used for WPF designer)
                new UIPropertyMetadata(12.0, PixelShaderConstantCallback(4), new CoerceValueCallback(CoerceBitDepth)));

        /// <summary>
        /// The same 65536 limit is used here even though bit depths are small numbers. Rejected
        /// values leave BitDepth unchanged.
        /// </summary>
        private static object CoerceBitDepth(DependencyObject d, object value)
        {
            ScaledAutoStretch effect = (ScaledAutoStretch)d;

            double pixelfactor = (double)value;
            if ((uint)pixelfactor > max_bitdepth)
            {
                return effect.BitDepth;
            }
            return pixelfactor;
        }

        public double BitDepthScale
        {
            // Scale factor when applying images
            get { return (double)GetValue(BitDepthScaleProperty); }
            set { SetValue(BitDepthScaleProperty, value); }
        }

        /// <summary>
        /// Default 4096.0 (2^12), matching a 12-bit source. For 16-bit data it would be 65536,
        /// which is exactly the largest accepted value.
        /// </summary>
        public static readonly DependencyProperty BitDepthScaleProperty =
            DependencyProperty.Register("BitDepthScale",           // property name
                typeof(double),             // property type    
                typeof(ScaledAutoStretch),      // property owner
                                    // default property metadata (used for WPF designer)
                new UIPropertyMetadata(4096.0, PixelShaderConstantCallback(5), new CoerceValueCallback(CoerceBitDepthScale)));

        /// <summary>
        /// Values up to 65536 inclusive pass. Anything above that keeps the previous scale.
        /// </summary>
        private static object CoerceBitDepthScale(DependencyObject d, object value)
        {
            ScaledAutoStretch effect = (ScaledAutoStretch)d;

            double pixelfactor = (double)value;
            if ((uint)pixelfactor > max_bitdepth)
            {
                return effect.BitDepthScale;
            }
            return pixelfactor;
        }
    }

}
