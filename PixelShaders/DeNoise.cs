using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PixelShaders
{
    /// <summary>
    /// Noise reduction using seven constants, c0 to c6. Each register number in the metadata below
    /// must match what DeNoise.ps reads.
    /// </summary>
    public class DeNoise : ShaderEffect
    {
        private static PixelShader MakePixelShader()
        {
            return new PixelShader() { UriSource = new Uri(@"pack://application:,,,/PixelShaders;component/DeNoise.ps", UriKind.RelativeOrAbsolute) };
        }

        static private readonly PixelShader _pixelShader = MakePixelShader();

        public DeNoise()
        {
            // All instances share one static shader; per-instance state lives only in the
            // dependency properties.
            PixelShader = _pixelShader;

            // Update each DependencyProperty that's registered with a shader register. This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(InputProperty);
            // Every constant-backed property is pushed here so that the defaults (1.0, 1000, 1000,
            // 0.125, 0.1, 16, 0.1) reach c0 to c6 before any value is set.
            UpdateShaderValue(InitPixelScaleProperty);
            UpdateShaderValue(ImageWidthProperty);
            UpdateShaderValue(ImageHeightProperty);
            UpdateShaderValue(ScaleFactorProperty);
            UpdateShaderValue(NoiseSampleRadiusProperty);
            UpdateShaderValue(NoiseSampleCountProperty);
            UpdateShaderValue(NoiseSampleDistanceIncrementProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly
            DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty(
                    "Input",                       // name of the property
                    typeof(DeNoise),          // owner of the property
                    0);                            // register it is mapped to

        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        /// <summary>
        /// Width in c1, with a default of 1000.0. It is not synced to the real input size, so
        /// callers must set it for each image.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register("ImageWidth",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(1000.0, PixelShaderConstantCallback(1)));

        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        /// <summary>
        /// Height in c2, with a default of 1000.0. Like width, it must be set by the caller.
        /// </summary>
        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(1000.0, PixelShaderConstantCallback(2)));

        public double InitPixelScale
        {
            get { return (double)GetValue(InitPixelScaleProperty); }
            set { SetValue(InitPixelScaleProperty, value); }
        }

        /// <summary>
        /// Register c0, with a default of 1.0.
        /// </summary>
        public static readonly DependencyProperty InitPixelScaleProperty =
            DependencyProperty.Register("InitPixelScale",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));

        public double ScaleFactor
        {
            get { return (double)GetValue(ScaleFactorProperty); }
            set { SetValue(ScaleFactorProperty, value); }
        }

        /// <summary>
        /// Register c3, with a default of 0.125 (that is, 1/8).
        /// </summary>
        public static readonly DependencyProperty ScaleFactorProperty =
            DependencyProperty.Register("ScaleFactor",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(0.125, PixelShaderConstantCallback(3)));

        public double NoiseSampleRadius
        {
            get { return (double)GetValue(NoiseSampleRadiusProperty); }
            set { SetValue(NoiseSampleRadiusProperty, value); }
        }

        /// <summary>
        /// Register c4, with a default of 0.1.
        /// </summary>
        public static readonly DependencyProperty NoiseSampleRadiusProperty =
            DependencyProperty.Register("NoiseSampleRadius",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(0.1, PixelShaderConstantCallback(4)));

        public int NoiseSampleCount
        {
            get { return (int)GetValue(NoiseSampleCountProperty); }
            set { SetValue(NoiseSampleCountProperty, value); }
        }

        /// <summary>
        /// The only int-typed constant here. It goes to c5 with a default of 16.
        /// </summary>
        public static readonly DependencyProperty NoiseSampleCountProperty =
            DependencyProperty.Register("NoiseSampleCount",           // property name
                typeof(int),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(16, PixelShaderConstantCallback(5)));

        public double NoiseSampleDistanceIncrement
        {
            get { return (double)GetValue(NoiseSampleDistanceIncrementProperty); }
            set { SetValue(NoiseSampleDistanceIncrementProperty, value); }
        }

        /// <summary>
        /// Register c6, with a default of 0.1.
        /// </summary>
        public static readonly DependencyProperty NoiseSampleDistanceIncrementProperty =
            DependencyProperty.Register("NoiseSampleDistanceIncrement",           // property name
                typeof(double),             // property type    
                typeof(DeNoise),      // property owner
                                            // default property metadata (used for WPF designer)
                new UIPropertyMetadata(0.1, PixelShaderConstantCallback(6)));
    }
}
