/*
 * Converts between an integer and a bool that is true when the value equals the integer in the
 * converter parameter.
 */
using System.Windows;
using System.Windows.Data;

namespace UIComponents
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both inputs go through ToString and int.TryParse, so the string "2" matches a boxed
            // 2; unparsable input yields UnsetValue and the binding falls back to its default.
            if (!int.TryParse(value.ToString(), out int intValue) ||
                !int.TryParse(parameter.ToString(), out int paramValue))
                return DependencyProperty.UnsetValue;


            return object.Equals(intValue, paramValue);
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only true writes the parameter's integer back; false yields UnsetValue and leaves
            // the source unchanged.
            if (value is not bool boolValue || !boolValue ||
                !int.TryParse(parameter.ToString(), out int newIntValue))
                return DependencyProperty.UnsetValue;

            return newIntValue;
        }
    }
}
