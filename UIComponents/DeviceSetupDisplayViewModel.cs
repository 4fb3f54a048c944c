/*
 * Holds the device type chosen in the setup panel. It starts as Unspecified and raises change
 * notification when set.
 */
using GeneralServices;
using CalsaLin;

namespace UIComponents;
public class DeviceSetupDisplayViewModel : NotifiableBase
{
	public HardwareDeviceType SelectedDeviceType
	{
		get => _selectedDeviceType;
		set
		{
			SetAndNotify(ref _selectedDeviceType, value);
		}
	}
	private HardwareDeviceType _selectedDeviceType = HardwareDeviceType.Unspecified;
}
