/*
 * Code-behind for the device selector view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace UIComponents
{
    public partial class DeviceSelector : UserControl
    {
        public DeviceSelector()
        {
            InitializeComponent();
        }
    }
}
