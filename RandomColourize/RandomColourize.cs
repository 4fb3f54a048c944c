/*
 * A WPF shader effect that runs a compiled pixel shader, loaded from the PixelShaders assembly,
 * over its input brush and passes one desaturation value to the shader. Every instance shares one
 * static PixelShader. The constructor pushes the current value of both shader-bound properties so
 * the shader starts with their defaults.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RandomColourize
{
    public class RandomColourize : ShaderEffect
    {
        public RandomColourize()
        {
            PixelShader = _pixelShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(DesaturationFactorProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public double DesaturationFactor
        {
            get { return (double)GetValue(DesaturationFactorProperty); }
            set { SetValue(DesaturationFactorProperty, value); }
        }

        /// <summary>
        /// Rejects values outside 0 to 1 by keeping the current value: setting 1.5 while the value
        /// is 0.3 leaves 0.3. A NaN value fails both comparisons, so it passes through.
        /// </summary>
        private static object CoerceDesaturationFactor(DependencyObject d, object value)
        {
            RandomColourize effect = (RandomColourize)d;
            double desaturationFactor = (double)value;
            if (desaturationFactor < 0.0 || desaturationFactor > 1.0)
            {
                return effect.DesaturationFactor;
            }
            return desaturationFactor;
        }
        #region PixelShader
        private static readonly PixelShader _pixelShader = new PixelShader()
        {
            UriSource = new Uri("pack://application:,,,/PixelShaders;component/RandomColourize.ps")
        };
        #endregion
        #region Input dependency property

        /// <summary>
        /// Maps Input to sampler register 0; the shader reads its pixels from this brush.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(RandomColourize), 0);

        /// <summary>
        /// The default of 0.0 lies inside the coerced range, and each value is sent to shader
        /// constant register 0.
        /// </summary>
        public static readonly DependencyProperty DesaturationFactorProperty =
            DependencyProperty.Register("DesaturationFactor", typeof(double), typeof(RandomColourize), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0), CoerceDesaturationFactor));

        #endregion
    }
}
