/*
 * Maps a device's one-based GridPosition to a zero-based grid row or column, chosen by IsColumn,
 * using the column count bound as the first value.
 */
using CalsaLin;
using System.Windows.Data;

namespace UIComponents
{
    public class GridPositionToRowColumnMultiConverter : IMultiValueConverter
    {
        public bool IsColumn { get; set; }

        public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            int columnCount;

            if (values.Length != 2 ||
                values[0] is not int ||
                values[1] is not DeviceBase)
                return 0;

            columnCount = (int)values[0];
            DeviceBase device = (DeviceBase)values[1];
            // With 3 columns, position 5 gives index 4, so column 4 % 3 = 1 and row 4 / 3 = 1;
            // position 0 gives -1, and Math.Max clamps both results to 0.
            int index = device.GridPosition - 1;

            if (IsColumn)
                return Math.Max(0, index % columnCount);
            else
                return Math.Max(0, index / columnCount);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
