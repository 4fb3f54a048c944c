using Microsoft.Xaml.Behaviors;

namespace UIComponents
{
    public partial class DensityViscosityDisplayTemplate
    {
        /// <summary>
        /// The resource dictionary holds no resources, so loading it adds nothing.
        /// </summary>
        public DensityViscosityDisplayTemplate()
        {
            InitializeComponent();
        }
    }
}
