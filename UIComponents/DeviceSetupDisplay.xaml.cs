/*
 * Code-behind for the device setup panel. It pushes the device type chosen by radio button into
 * the view model and the connector box, and it drops the selected device when that device is
 * disconnected. ClearDeviceConnector resets the selection and the connector box, and checks the
 * pressure radio button again.
 */
using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Interaction logic for DeviceSetupDisplay.xaml
/// </summary>
public partial class DeviceSetupDisplay : UserControl
{
	public DeviceSetupDisplay()
	{
		InitializeComponent();
	}

	#region SelectedDevice DP
	public DeviceBase SelectedDevice
	{
		get => (DeviceBase)GetValue(SelectedDeviceProperty);
		set => SetValue(SelectedDeviceProperty, value);
	}
	public static readonly DependencyProperty SelectedDeviceProperty =
		DependencyProperty.Register(nameof(SelectedDevice),
		typeof(DeviceBase), typeof(DeviceSetupDisplay),
		new PropertyMetadata(null, SelectedDeviceChanged));

	private static void SelectedDeviceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
	{
	}
	#endregion

	public void ClearDeviceConnector()
	{
		SelectedDevice = null;
		DeviceConnectorBox.ClearDeviceConnector();
		PressureRadioButton.IsChecked = true;
	}

	private void RadioButton_Click(object sender, RoutedEventArgs e)
	{
		// Without this view model as DataContext, the click is ignored and the connector box type
		// is left unchanged.
		if (DataContext is not DeviceSetupDisplayViewModel vm) return;

		// Each radio button carries its device type as its Tag.
		vm.SelectedDeviceType = (HardwareDeviceType)((FrameworkElement)sender).Tag;
		DeviceConnectorBox.DeviceConnectionType = vm.SelectedDeviceType;
	}

	private void ConnectedDevicesDisplay_DeviceDisconnected(object sender, EventArgs e)
	{
		if (sender is not FrameworkElement frameworkElement) return;
		if (frameworkElement.DataContext is not DeviceBase eventfulDevice) return;
		// Devices are matched by DeviceId, so only a disconnect of the selected device clears the
		// selection.
		if (eventfulDevice.DeviceId == SelectedDevice?.DeviceId)
			SelectedDevice = null;
	}
}
