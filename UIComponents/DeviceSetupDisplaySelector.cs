/*
 * Picks the setup DataTemplate for a device by testing its runtime type against a fixed sequence
 * of checks. It then looks up the matching resource key from the container's resource scope. The
 * first matching check wins, so a device that fits several checks gets the earliest template. A
 * non-device item or an unmatched type yields null.
 */
using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;
public class DeviceSetupDisplaySelector : DataTemplateSelector
{
	public override DataTemplate SelectTemplate(object item, DependencyObject container)
	{
		// The container must be a FrameworkElement for a matched device to get a template.
		// FindResource searches up its element tree and the application resources, and throws if
		// the key is absent.
		var sensorFE = container as FrameworkElement;
		if (item is not IDeviceBase device) return null;

		// select the appropriate template for the attached display

		// PressureSensorBase
		if (device is PressureSensorBase)
		{
			return sensorFE.FindResource("PressureSensorSetupTemplate") as DataTemplate;
		}
		// Modbus Temperature Controller
		if (device is ITemperatureController && device is IModbusSlave)
		{
			return sensorFE.FindResource("ModbusTempControllerSetupTemplate") as DataTemplate;
		}
		// TemperatureControlGroup
		if (device is TemperatureControlGroup)
		{
			return sensorFE.FindResource("TempGroupSetupTemplate") as DataTemplate;
		}
		// LabJack temperature sensor: its members fit the common temperature controller panel
		if (device is TemperatureSensorLabJack)
		{
			return sensorFE.FindResource("TemperatureControllerSetupCommon") as DataTemplate;
		}
		// Julabo Water Bath
		if (device is ITemperatureController && device is JulaboSerialWaterBath)
		{
			return sensorFE.FindResource("JulaboSerialWaterBathSetupTemplate") as DataTemplate;
		}
		// PumpBase
		if (device is PumpBase)
		{
			return sensorFE.FindResource("PumpSetupTemplate") as DataTemplate;
		}
		// Camera
		if (device is CameraBase)
		{
			return sensorFE.FindResource("CameraSetupTemplate") as DataTemplate;
		}
		// Light Source
		if (device is LightSourceBase)
		{
			return sensorFE.FindResource("LightSourceSetupTemplate") as DataTemplate;
		}
		// ValveBase
		if (device is ValveBase)
		{
			return sensorFE.FindResource("AnalogValveSetupTemplate") as DataTemplate;
		}
		// LabJackSolenoidValve
		if (device is LabJackSolenoidValve)
		{
			return sensorFE.FindResource("SolenoidValveSetupTemplate") as DataTemplate;
		}
		// RotaryValve
		if (device is RotaryValve)
		{
			return sensorFE.FindResource("RotaryValveSetupTemplate") as DataTemplate;
		}
		// DensityViscositySensorBase
		if (device is DensityViscositySensorBase)
		{
			return sensorFE.FindResource("DensityViscositySetupTemplate") as DataTemplate;
		}
		// MicroscopeBase
		if (device is MicroscopeBase)
		{
			return sensorFE.FindResource("MicroscopeSetupTemplate") as DataTemplate;
		}

		return null;
	}
}
