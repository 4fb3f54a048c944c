using GeneralServices;

namespace CalsaLin
{
    // This class handles a base UnitType and value for a numeric property. This is
    // useful because there is logic on setting in which we can handle the base value such that
    // it republishes its value in in the configured display value when the Connected Instrument has a unit change
    // but the Display is unaware of any state or device setting because it's tied to this class and the class triggers the publishing
    // Value->Base Value; Display->Display Unit (vs MeasuredValue)
    // all the display units and only reset here
    public class NumericPropertyWithUnits : NotifiableBase
    {
        public enum UnitType
        {
            None,
            Pressure,
            Volume,
            Flow,
            Temperature,
            Time
        }
        /// <summary>
        /// Fixed at construction, so the conversion used for a given instance never changes.
        /// </summary>
        readonly UnitType type;
        double propval;

        /// <summary>
        /// defaultValue is taken in base units, not display units.
        /// </summary>
        public NumericPropertyWithUnits(UnitType unitType = UnitType.None, double defaultValue = 0)
        {
            this.type = unitType;
            this.propval = defaultValue;
        }

        /// <summary>
        /// Value of the setting in base units
        /// </summary>
        public double Value { get => propval; set { SetAndNotify(ref propval, value); OnPropertyChanged(nameof(Display)); } }

        /// <summary>
        /// Value of the setting in display units
        /// </summary>
        public double Display
        {
            // Converts on every read using the static Units conversions. No display-unit state is
            // kept here, so a unit change appears on the next read.
            get
            {
                switch (type)
                {
                    case UnitType.Pressure:
                        return Units.PressureConversionFromBase(Value);
                    case UnitType.Volume:
                        return Units.VolumeConversionFromBase(Value);
                    case UnitType.Flow:
                        return Units.FlowConversionFromBase(Value);
                    case UnitType.Temperature:
                        return Units.TemperatureConversionFromBase(Value);
                    case UnitType.Time:
                        return Units.TimeConversionFromBase(Value);

                    default:
                        return Value;
                }
            }
            set
            {

                // Stores through the Value setter, so both Value and Display notifications fire.
                switch (type)
                {
                    case UnitType.Pressure:
                        Value = Units.PressureConversionToBase(value);
                        return;
                    case UnitType.Volume:
                        Value = Units.VolumeConversionToBase(value);
                        return ;
                    case UnitType.Flow:
                        Value = Units.FlowConversionToBase(value);
                        return ;
                    case UnitType.Temperature:
                        Value = Units.TemperatureConversionToBase(value);
                        return ;
                    case UnitType.Time:
                        Value = Units.TimeConversionToBase(value);
                        return ;
                    // For UnitType.None a written Display is stored unconverted as Value,
                    // matching reading Display, which returns Value.
                    default:
                        Value = value;
                        return;
                }
            }
        }

    }
}
