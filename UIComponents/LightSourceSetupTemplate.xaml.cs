using CalsaLin;
using System.Windows;

namespace UIComponents
{
	/// <summary>
	/// Interaction logic for LightSourceSetupTemplate.xaml
	/// </summary>
	public partial class LightSourceSetupTemplate
	{
		public LightSourceSetupTemplate()
		{
			InitializeComponent();
		}

		private void AddAlertButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement frameworkElement) return;
			if (frameworkElement.DataContext is not IDeviceBase device) return;

			// Only a confirmed dialog subscribes, and the AlertRaised handler is attached
			// at most once. The cast throws for a device that is not a DeviceBase.
			var editResult = StandardDialog.GenerateEditAlertDialog(device);
			if (!editResult) return;

			((DeviceBase)device).AlertRaised -= DisplayAlert.DeviceSensor_AlertRaised;
			((DeviceBase)device).AlertRaised += DisplayAlert.DeviceSensor_AlertRaised;
		}
	}
}
