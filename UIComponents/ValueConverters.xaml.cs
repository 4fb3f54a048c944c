/*
 * Value converters for WPF bindings that invert booleans, replace null with a zero of the bound
 * numeric type, pick theme brushes from a pump status, and pick Material Design icon kinds from a
 * numeric step code. Each converter keeps no state, so a single instance can serve many bindings.
 * The binding engine calls Convert when moving a value from source to target and ConvertBack when
 * moving it the other way. The brush converter reads brushes from the running application's
 * resources, and the two icon converters share the same integer parsing. Together the icon
 * converters give each code a primary icon and, for some codes, a secondary icon.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;
using CalsaLin;

namespace UIComponents
{
    /// <summary>
    /// A converter that inverts a boolean value; a null value becomes false.
    /// </summary>
    public class NullableBoolInverterConverter : IValueConverter
    {
        /// <summary>
        /// A null source becomes false, a bool is negated, and any other value passes through
        /// unchanged. For example, true becomes false and the string "x" stays "x".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null)
            {
                return false;
            }

            if (value is bool boolValue)
            {
                return !boolValue;
            }

            return value;
        }

        /// <summary>
        /// This mirrors Convert, so a two-way binding round-trips: a target value of false is
        /// written back to the source as true. A null from the target becomes false rather than
        /// staying null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is null)
            {
                return false;
            }

            if (value is bool boolValue)
            {
                return !boolValue;
            }

            return value;
        }
    }

    /// <summary>
    /// A converter that converts a null value to zero if the value is numeric type.
    /// </summary>
    public class NullToZeroNumberConverter : IValueConverter
    {
        /// <summary>
        /// Non-null values pass through unchanged, so only null is ever replaced with a zero.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                return value;
            }

            // Determine the appropriate zero value based on the target type
            Type numericType = targetType == null ? null : Nullable.GetUnderlyingType(targetType) ?? targetType;
            // Nullable targets are unwrapped first, so int? yields a boxed int 0 and double?
            // yields 0d. Types that aren't listed, such as short or string, reach the last arm,
            // which returns value, which is still null. A null targetType also reaches that arm.
            object zeroValue = numericType switch
            {
                _ when numericType == typeof(int) => 0,        // Integer types
                _ when numericType == typeof(long) => 0L,
                _ when numericType == typeof(float) => 0f,     // Single-precision float
                _ when numericType == typeof(double) => 0d,    // Double-precision float
                _ when numericType == typeof(decimal) => 0.0m, // Decimal precision
                _ => value                                     // Pass through for non-numeric types
            };

            return zeroValue;
        }

        /// <summary>
        /// A non-empty string goes back unchanged, and anything else becomes a boxed int 0. For
        /// example, "12" stays "12", "" becomes 0, and a boxed 5 also becomes 0 because it is not a
        /// string.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string strValue && !string.IsNullOrEmpty(strValue))
            {
                return value;
            }

            return 0;
        }
    }

    /// <summary>
    /// A converter that converts a pump status to a brush for the status text.
    /// </summary>
    public class PumpStatusTextBrushConverter : IValueConverter
    {
        /// <summary>
        /// Each status is grouped by severity and mapped to a brush resource key. A value that is
        /// not a PumpStatus skips the switch entirely.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalsaLin.PumpStatus status)
            {
                switch (status)
                {
                    // Error states
                    case CalsaLin.PumpStatus.Error:
                        // FindResource searches the current application's resource dictionaries
                        // and throws if the key is missing. This means every key used here must be
                        // defined in the application resources.
                        return System.Windows.Application.Current.FindResource("InterfaceCriticalBrush");

                    // Success states
                    case CalsaLin.PumpStatus.Connected:
                        return System.Windows.Application.Current.FindResource("InterfaceSuccessBrush");

                    // Warning/Busy states
                    case CalsaLin.PumpStatus.Busy:
                    case CalsaLin.PumpStatus.Dispensing:
                        return System.Windows.Application.Current.FindResource("InterfaceWarningBrush");

                    // Inactive states
                    case CalsaLin.PumpStatus.NotActive:
                    case CalsaLin.PumpStatus.NotConnected:
                    case CalsaLin.PumpStatus.Invalid:
                        return System.Windows.Application.Current.FindResource("InterfaceErrorBrush");

                    // Emergency states
                    case CalsaLin.PumpStatus.InitializingError:
                    case CalsaLin.PumpStatus.EmergencyStop:
                        return System.Windows.Application.Current.FindResource("InterfaceEmergencyBrush");

                    // Any status not listed above falls back to the Material Design foreground
                    // brush.
                    default:
                        return System.Windows.Application.Current.FindResource("MaterialDesign.Brush.Foreground");
                }
            }

            // Not a pump status
            return "#FF0000"; // Red
        }

        /// <summary>
        /// Only one-way bindings can use this converter, because converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter that maps RecipeStepType enum values to their corresponding primary icons.
    /// </summary>
    public class RecipeStepTypeToPrimaryIconConverter : IValueConverter
    {
        /// <summary>
        /// The value's text is parsed as an integer, so a boxed int or a numeric string both work.
        /// A null value gives null text, TryParse fails, and the result is null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!int.TryParse(value?.ToString(), out int stepType))
            {
                return null;
            }

            // Several codes share one icon, and codes that aren't listed give null. For example,
            // 34 gives Scale, while 22 gives WaterAlert.
            return stepType switch
            {
                8 or 14 or 20 or 68 or 80 => PackIconKind.WaterPump,
                11 or 49 or 50 or 51 or 63 => PackIconKind.FlaskOutline,
                52 => PackIconKind.FlaskMinusOutline,
                53 => PackIconKind.FlaskPlusOutline,

                17 or 47 => PackIconKind.ConnectedTv,
                29 or 48 => PackIconKind.ConnectedOff,

                22 => PackIconKind.WaterAlert,
                26 => PackIconKind.BeakerQuestionOutline,
                32 => PackIconKind.ScaleBalance,
                34 or 37 => PackIconKind.Scale,
                43 => PackIconKind.CameraControl,
                46 => PackIconKind.ArrowULeftTop,

                54 or 55 or 57 or 59 or 77 => PackIconKind.TimerOutline,
                56 => PackIconKind.GaugeEmpty,
                58 => PackIconKind.TemperatureCelsius,
                60 => PackIconKind.Compare,
                61 or 62 => PackIconKind.ThermostatBox,
                64 => PackIconKind.HumidityPercent,

                69 => PackIconKind.VacuumCleaner,

                70 or 71 => PackIconKind.FlaskOutline,

                72 or 78 => PackIconKind.LedOff,

                73 or 74 => PackIconKind.LightningBoltOutline,

                75 => PackIconKind.RotateLeft,
                76 => PackIconKind.LaserPointer,

                79 => PackIconKind.FlaskOutline,

                82 => PackIconKind.ArrowULeftTop,

                83 or 84 or 86 => PackIconKind.ArrowsVertical,

                85 => PackIconKind.SolidStateDrive,

                87 => PackIconKind.Flask,
                _ => null,
            };
        }

        /// <summary>
        /// Only one-way bindings can use this converter, because converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Converter that maps RecipeStepType enum values to their corresponding secondary icons.
    /// </summary>
    public class RecipeStepTypeToSecondaryIconConverter : IValueConverter
    {
        /// <summary>
        /// This uses the same parsing as the primary converter. Its list is shorter, though, so
        /// many codes that have a primary icon get null here; 22 is one such code.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!int.TryParse(value?.ToString(), out int stepType))
            {
                return null;
            }

            // A code can pair with its primary icon. For example, 20 gives WaterPump as primary
            // and WaterPumpOff here, while 34 gives Scale as primary and ArrowTopRightThin here.
            return stepType switch
            {
                20 or 49 or 79 or 80 or 82 => PackIconKind.WaterPumpOff,
                8 or 11 or 68 or 69 or 70 or 71 or 77 or 78 or 86 => PackIconKind.WaterPumpOn,
                34 or 50 or 60 or 64 or 85 => PackIconKind.ArrowTopRightThin,
                37 or 51 or 55 or 59 or 62 or 84 => PackIconKind.ArrowRightThin,
                54 or 57 or 61 or 83 => PackIconKind.ArrowBottomRightThin,
                47 or 87 => PackIconKind.CheckCircle,
                48 => PackIconKind.CloseCircle,
                32 or 43 or 52 or 53 => PackIconKind.ArrowLeftRightBold,
                14 or 63 => PackIconKind.ArrowUpBold,
                72 => PackIconKind.LaserPointer,
                _ => null,
            };
        }

        /// <summary>
        /// Only one-way bindings can use this converter, because converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
