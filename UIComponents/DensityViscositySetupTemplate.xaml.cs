using CalsaLin;
using System.Windows;

namespace UIComponents
{
	/// <summary>
	/// Interaction logic for DensityViscositySetupTemplate.xaml
	/// </summary>
	public partial class DensityViscositySetupTemplate
	{
		public DensityViscositySetupTemplate()
		{
			InitializeComponent();
		}

		private void AddAlertButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement frameworkElement) return;
			if (frameworkElement.DataContext is not IDeviceBase device) return;

			// The handler is subscribed only when the dialog returns true, and a confirmed edit
			// leaves a single AlertRaised subscription. The cast throws if the device is not a
			// DeviceBase.
			var editResult = StandardDialog.GenerateEditAlertDialog(device);
			if (!editResult) return;

			((DeviceBase)device).AlertRaised -= DisplayAlert.DeviceSensor_AlertRaised;
			((DeviceBase)device).AlertRaised += DisplayAlert.DeviceSensor_AlertRaised;
		}
	}
}
