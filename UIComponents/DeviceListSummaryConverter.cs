using CalsaLin;
using MaterialDesignThemes.Wpf;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UIComponents;

/// <summary>
/// Summarises a list of devices for EquipmentIcon, by ConverterParameter: "Count" gives the
/// numbered icon kind (9+ above nine), "Visibility" shows the icon only while the list holds a
/// device, "ToolTip" lists the devices' nicknames one per line.
/// </summary>
public class DeviceListSummaryConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var devices = (value as IEnumerable)?.OfType<IDeviceBase>().ToList() ?? [];
        return parameter as string switch
        {
            "Count" => devices.Count > 9 ? PackIconKind.Numeric9PlusCircle : PackIconKind.Numeric0Circle + devices.Count,
            "Visibility" => devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
            _ => string.Join("\n", devices.Select(d => d.Nickname)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
