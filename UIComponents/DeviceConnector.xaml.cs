/*
 * User control that passes its DeviceConnectionType to the DeviceConnectorViewModel in its
 * DataContext. It then refreshes the ConnectDevice element's Content binding so the element
 * reflects the new type. This happens both when the property changes and when the control loads.
 * ClearDeviceConnector sets the type to Unknown and resets the view model's selections and
 * factory.
 */
using GeneralServices;
using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for DeviceConnector.xaml
    /// </summary>
    public partial class DeviceConnector : UserControl {
        #region Dependency Properties

        public HardwareDeviceType DeviceConnectionType {
            get {
                return (HardwareDeviceType)GetValue(DeviceConnectionTypeProperty);
            }
            set {
                SetValue(DeviceConnectionTypeProperty, value);
            }
        }

        public static readonly DependencyProperty DeviceConnectionTypeProperty =
        DependencyProperty.Register(nameof(DeviceConnectionType), typeof(HardwareDeviceType),
            typeof(DeviceConnector), new(default(HardwareDeviceType), SelectedDeviceChanged));

        #endregion

        #region Methods

        /// <summary>
        /// Repeats the change callback's work. This covers a type that was set before the view
        /// model became the DataContext, because in that case the callback returns without doing
        /// anything.
        /// </summary>
        private void MainDeviceConnectControl_Loaded(object sender, RoutedEventArgs e) {
            if (this.DataContext is not DeviceConnectorViewModel vm) return;
            vm.DeviceType = DeviceConnectionType;
            var bindingExpr = ConnectDevice.GetBindingExpression(ContentProperty);
            bindingExpr.UpdateSource();
            bindingExpr.UpdateTarget();
        }

        private static void SelectedDeviceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            if (obj is not DeviceConnector dc) return;
            if (dc.DataContext is not DeviceConnectorViewModel vm) return;
            vm.DeviceType = (HardwareDeviceType)e.NewValue;
            // The Content binding is refreshed in both directions only after DeviceType has been
            // set on the view model.
            var bindingExpr = dc.ConnectDevice.GetBindingExpression(ContentProperty);
            bindingExpr.UpdateSource();
            bindingExpr.UpdateTarget();
        }

        public void ClearDeviceConnector() {
            DeviceConnectionType = HardwareDeviceType.Unknown;
            if (this.DataContext is not DeviceConnectorViewModel vm) return;
            vm.ResetSelectedElements();
            vm.ResetFactory();
        }

        /// <summary>
        /// A name for this device type, like "Camera" or "Pump"
        /// </summary>
        public string DeviceTypeName {
            // Falls back to "Sensor" when the type's description is null.
            get => DeviceConnectionType.Description() ?? "Sensor";
        }


        #endregion

        public DeviceConnector() {
            InitializeComponent();;
        }
    }
}
