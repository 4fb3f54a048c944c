/*
 * Lists a device's alerts in a grid and lets the user delete or edit the alert in the grid's
 * current row. Both handlers act through DisplayDevice, which the host must set.
 */
using System.Windows;
using System.Windows.Controls;
using GeneralServices;
using CalsaLin;

namespace UIComponents
{
    public partial class DeviceAlertsViewer : UserControl
    {
        public static readonly DependencyProperty DisplayDeviceProperty =
            DependencyProperty.Register(nameof(DisplayDevice), typeof(IDeviceBase),
                typeof(DeviceAlertsViewer),
                new PropertyMetadata());

        public IDeviceBase DisplayDevice
        {
            get
            {
                return (IDeviceBase)GetValue(DisplayDeviceProperty);
            }
            set
            {
                SetValue(DisplayDeviceProperty, value);
            }
        }

        public DeviceAlertsViewer()
        {
            InitializeComponent();
        }

        private void DeleteAlertButton_Click(object sender, RoutedEventArgs e)
        {
            // Expects the current row to be a NumericalAlert; the device removes it only after the
            // user confirms in the dialog.
            var alert = (NumericalAlert)AlertDataGrid.CurrentItem;
            if (!StandardDialog.GenerateConfirmationDialog("Are you sure you want to delete alert : " + alert.Name, false, null))
                return;

            DisplayDevice.RemoveAlert(alert);
        }

        private void EditAlertButton_Click(object sender, RoutedEventArgs e)
        {
            // Editing happens in the dialog, which receives the device and the alert together.
            StandardDialog.GenerateEditAlertDialog(DisplayDevice, (NumericalAlert)AlertDataGrid.CurrentItem);
        }
    }
}
