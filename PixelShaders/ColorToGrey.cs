using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PixelShaders
{
    /// <summary>
    /// Greyscale effect. It has only a sampler input and no constants.
    /// </summary>
    public class ColorToGrey : ShaderEffect
    {
        private static PixelShader MakePixelShader()
        {
            // The pack URI ties this effect to ColorToGrey.ps inside the PixelShaders assembly.
            return new PixelShader() { UriSource = new Uri(@"pack://application:,,,/PixelShaders;component/ColorToGrey.ps", UriKind.RelativeOrAbsolute) };
        }

        /// <summary>
        /// Static, so the shader is created once and shared by all instances.
        /// </summary>
        static private readonly PixelShader _pixelShader = MakePixelShader();

        public ColorToGrey()
        {
            // The shader must be assigned before the UpdateShaderValue calls so that the values
            // have a target.
            PixelShader = _pixelShader;

            // Update each DependencyProperty that's registered with a shader register. This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(InputProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        /// <summary>
        /// Sampler register 0 is the implicit input when the effect is applied to an element.
        /// </summary>
        public static readonly
            DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty(
                    "Input",                       // name of the property
                    typeof(ColorToGrey),          // owner of the property
                    0);                            // register it is mapped to
    }
}
