using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PixelShaders
{
    /// <summary>
    /// Contrast stretch between MinPixelFactor (c0) and MaxPixelFactor (c1), with BitDepthScale
    /// mapped to c5.
    /// </summary>
    public class AutoStretch : ShaderEffect
    {
        private static PixelShader MakePixelShader()
        {
            // The .ps file is loaded by pack URI from the PixelShaders assembly, so the resource
            // name must match the file exactly.
            return new PixelShader() { UriSource = new Uri(@"pack://application:,,,/PixelShaders;component/AutoStretch.ps", UriKind.RelativeOrAbsolute) };
        }

        /// <summary>
        /// Static, so every AutoStretch shares the same shader object.
        /// </summary>
        static private readonly PixelShader _pixelShader = MakePixelShader();

        public AutoStretch()
        {
            PixelShader = _pixelShader;

            // Update each DependencyProperty that's registered with a shader register. This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(InputProperty);
            // The order of these calls does not matter; each one only pushes its own register.
            UpdateShaderValue(MaxPixelFactorProperty);
            UpdateShaderValue(MinPixelFactorProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly
            DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty(
                    "Input",                       // name of the property
                    typeof(AutoStretch),          // owner of the property
                    0);                            // register it is mapped to

        public double MinPixelFactor
        {
            // Scale (as defined from the Mask) factor when applying to the main image
            get { return (double)GetValue(MinPixelFactorProperty); }
            set { SetValue(MinPixelFactorProperty, value); }
        }

        /// <summary>
        /// Register c0 must match the register the shader reads for the low level. The default is
        /// 200.0.
        /// </summary>
        public static readonly DependencyProperty MinPixelFactorProperty =
            DependencyProperty.Register("MinPixelFactor",           // property name
                typeof(double),             // property type    
                typeof(AutoStretch),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(200.0, PixelShaderConstantCallback(0)));

        public double MaxPixelFactor
        {
            // Scale (as defined from the Mask) factor when applying to the main image
            get { return (double)GetValue(MaxPixelFactorProperty); }
            set { SetValue(MaxPixelFactorProperty, value); }
        }

        /// <summary>
        /// Register c1 is the high level, with a default of 5000.0. No coercion is applied, so
        /// nothing here keeps Max above Min.
        /// </summary>
        public static readonly DependencyProperty MaxPixelFactorProperty =
            DependencyProperty.Register("MaxPixelFactor",           // property name
                typeof(double),             // property type    
                typeof(AutoStretch),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(5000.0, PixelShaderConstantCallback(1)));

        public double BitDepthScale
        {
            // Scale (as defined from the Mask) factor when applying to the main image
            get { return (double)GetValue(BitDepthScaleProperty); }
            set { SetValue(BitDepthScaleProperty, value); }
        }

        /// <summary>
        /// Mapped to c5 with no explicit default, so the property starts at the type default of
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty BitDepthScaleProperty =
            DependencyProperty.Register("BitDepthScale",           // property name
                typeof(double),             // property type    
                typeof(AutoStretch),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(PixelShaderConstantCallback(5)));
    }
}
