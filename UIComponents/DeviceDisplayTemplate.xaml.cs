using Microsoft.Xaml.Behaviors;

namespace UIComponents
{
    public partial class DensityViscosityDisplayTemplate
    {
        /// <summary>
        /// Holds the display templates of density/viscosity sensors and of valves.
        /// </summary>
        public DensityViscosityDisplayTemplate()
        {
            InitializeComponent();
        }
    }
}
