using System.Windows.Controls;

namespace Autobench
{
    /// <summary>
    /// The microscope panel of the camera window; its DataContext is a
    /// CameraMicroscopeControlViewModel.
    /// </summary>
    public partial class CameraMicroscopeControl : UserControl
    {
        public CameraMicroscopeControl()
        {
            InitializeComponent();
        }
    }
}
