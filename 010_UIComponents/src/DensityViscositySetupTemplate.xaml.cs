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

			// The handler is subscribed only when the dialog returns true, and each confirmed edit
			// adds another AlertRaised subscription. The cast throws if the device is not a
			// DeviceBase.
			var editResult = StandardDialog.GenerateEditAlertDialog(device);
			if (!editResult) return;

			((DeviceBase)device).AlertRaised += DisplayAlert.DeviceSensor_AlertRaised;
		}
	}
}
