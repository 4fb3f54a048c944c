/*
 * Converts measured values between fixed base units (kPa, mL, s, °C, g/mL, cP) and the units the
 * user has selected, and builds the unit labels the UI binds to. The selected symbol for each
 * quantity lives in a static field, so setting it through any instance changes conversions
 * everywhere. The property-changed notices go out only from the instance that was set, along with
 * the static BaseUnitsChanged event. Compound quantities such as flow and ramps split an "a/b"
 * symbol and combine the single-quantity conversions. The three dimension-name dispatchers work as
 * a set: a value sent out by ConvertUnitFromBase is labelled by GetCurrentSymbolForDimension and
 * comes back through ConvertUnitToBase with that symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeneralServices;

namespace CalsaLin;

public class Units : NotifiableBase
{
    /// <summary>
    /// Raised by every unit setter after it accepts a symbol, with the changing instance as sender;
    /// it is static, so listeners hear about changes made through any Units instance.
    /// </summary>
    public static event EventHandler BaseUnitsChanged;

    /// <summary>
    /// Dictionary containing default units for each type
    /// </summary>
    public static readonly Dictionary<Type, string> DefaultUnits = new()
    {
        { Type.None, null },
        { Type.Pressure, "kPa" },
        { Type.Volume, "mL" },
        { Type.Flow, "mL/s" },
        { Type.Temperature, "°C" },
        { Type.Time, "s" },
        { Type.Voltage, "V" },
        { Type.Length, "mm" },
        { Type.Density, "g/mL" },
        { Type.Viscosity, "cP" }
    };

    public const int FLOW_PRECISION = 9;
    public const int PRESSURE_PRECISION = 8;
    public const int VOLUME_PRECISION = 6;
    public const int TEMPERATURE_PRECISION = 5;
    public const int TIME_PRECISION = 1;

    /// <summary>
    /// Starts empty and is not filled anywhere in this class; indexing a Type that has no entry
    /// throws KeyNotFoundException.
    /// </summary>
    private static Dictionary<Type, int> defaultUnitIds = new();

    /// <summary>
    /// Dictionary of UnitIDs as values and Type as keys
    /// </summary>
    public static Dictionary<Type, int> DefaultUnitIds
    {
        get => defaultUnitIds;
        set => defaultUnitIds = value;
    }

    /// <summary>
    /// Enumeration over different types of units.
    /// </summary>
    public enum Type
    {
        /// <summary>
        /// When there are no units
        /// </summary>
        None,

        /// <summary>
        /// Pressure based units
        /// </summary>
        Pressure,

        /// <summary>
        /// Volume based units
        /// </summary>
        Volume,

        /// <summary>
        /// Flow based units
        /// </summary>
        Flow,

        /// <summary>
        /// Temperature based units
        /// </summary>
        Temperature,

        /// <summary>
        /// Time based units
        /// </summary>
        Time,

        /// <summary>
        /// Voltage based units
        /// </summary>
        Voltage,

        /// <summary>
        /// Length based units
        /// </summary>
        Length,

        /// <summary>
        /// Density based units
        /// </summary>
        Density,

        /// <summary>
        /// Viscosity based units
        /// </summary>
        Viscosity,

        // Other names callers use for the members above.
        NONE = None,
        noUnit = None,
        Any = None,
        General = None,
        Decimal = None,
        /// <summary>
        /// Aliases share the numeric value of their target, so they are the same key in
        /// DefaultUnits: Type.PSI finds the "kPa" entry and Type.Celcius finds the "°C" entry.
        /// </summary>
        PRESSURE = Pressure,
        PSI = Pressure,
        TEMPERATURE = Temperature,
        Celcius = Temperature,
        FlowVolumetric = Flow
    }

    #region Pressure

    /// <summary>
    /// Each factor is how many of that unit make one kPa, so FromBase multiplies and ToBase
    /// divides; keys are case-sensitive and any other symbol throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, double> pressureUnitsList = new()
    {
        { "Pa", 1000 },
        { "kPa", 1 },
        { "MPa", 0.001 },
        { "bar", 0.01 },
        { "psi", 0.145038 }
    };

    /// <summary>
    /// Static and shared by all instances; the instance property below is only a guarded, notifying
    /// front for it.
    /// </summary>
    private static string pressureUnitsSelected = "kPa";

    /// <summary>
    /// Pressure Units list
    /// </summary>
    public static Dictionary<string, double> PressureUnitsList => pressureUnitsList;

    /// <summary>
    /// Pressure Units currently Used
    /// </summary>
    public string PressureUnitsSelected
    {
        get => pressureUnitsSelected;
        set
        {
            // Null or a symbol outside PressureUnitsList is dropped silently: the current unit
            // stays, no notification is raised and no audit entry is written.
            if (value == null || !PressureUnitsList.ContainsKey(value))
            {
                return;
            }

            // Everything after the store runs for each accepted value, even one equal to the
            // current unit; the dependent strings are notified by hand because they are computed
            // from this field.
            SetAndNotify(ref pressureUnitsSelected, value);
            OnPropertyChanged(nameof(PressureDisplay));
            OnPropertyChanged(nameof(PressureRampDisplay));
            OnPropertyChanged(nameof(VoltagePerPressureDisplay));
            OnPropertyChanged(nameof(PressureDisplayLabel));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Pressure Units: " + value);
        }
    }

    /// <summary>
    /// Multiplies by the factor for the given symbol, or for the selected one when symbol is null:
    /// 100 kPa to "psi" gives 100 × 0.145038 = 14.5038, and to "Pa" it gives 100000.
    /// </summary>
    public static double PressureConversionFromBase(double Pressure, string symbol = null)
    {
        return Pressure * PressureUnitsList[symbol ?? pressureUnitsSelected];
    }

    /// <summary>
    /// Inverse of PressureConversionFromBase: 14.5038 psi / 0.145038 returns 100 kPa.
    /// </summary>
    public static double PressureConversionToBase(double Pressure, string symbol = null)
    {
        return Pressure / PressureUnitsList[symbol ?? pressureUnitsSelected];
    }

    /// <summary>
    /// Pressure is the denominator here, so the scaling runs opposite to pressure: ToBase
    /// multiplies and FromBase divides. For example, 1 V/kPa shown in psi is 1 / 0.145038 ≈ 6.895
    /// V/psi. Only the selected pressure unit is used.
    /// </summary>
    public static double VoltsPerPressureConversionToBase(double VoltsPerPressure)
    {
        return VoltsPerPressure * PressureUnitsList[pressureUnitsSelected];
    }

    public static double VoltsPerPressureConversionFromBase(double VoltsPerPressure)
    {
        return VoltsPerPressure / PressureUnitsList[pressureUnitsSelected];
    }

    #endregion

    #region Volume

    /// <summary>
    /// Factors are units per mL: 2 mL shown in μL is 2 × 1000 = 2000, and "cc" equals mL. The
    /// public setter can replace the whole table; afterwards volumeUnitsSelected must still be a
    /// key, or conversions that fall back to it throw.
    /// </summary>
    private static Dictionary<string, double>
        volumeUnitsList = new()
        {
            { "mL", 1 },
            { "L", 0.001 },
            { "μL", 1000 },
            { "nL", 1000000 },
            { "pL", 1000000000 },
            { "cc", 1 }
        };

    private static string volumeUnitsSelected = "mL";

    /// <summary>
    /// Volume Units List
    /// </summary>
    public static Dictionary<string, double> VolumeUnitsList { get => volumeUnitsList; set => volumeUnitsList = value; }

    /// <summary>
    /// Volume Units Used
    /// </summary>
    public string VolumeUnitsSelected
    {
        get => volumeUnitsSelected;
        set
        {
            // Same guard as pressure: null or unknown symbols are ignored without notice.
            if (value == null || !VolumeUnitsList.ContainsKey(value))
            {
                return;
            }

            SetAndNotify(ref volumeUnitsSelected, value);
            // Flow strings contain the volume symbol, so they are renotified too.
            OnPropertyChanged(nameof(VolumeDisplay));
            OnPropertyChanged(nameof(FlowDisplay));
            OnPropertyChanged(nameof(FlowDisplayLabel));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Volume Units: " + value);
        }
    }

    public static double VolumeConversionFromBase(double volume, string symbol = null)
    {
        return volume * VolumeUnitsList[symbol ?? volumeUnitsSelected];
    }

    public static double VolumeConversionToBase(double volume, string symbol = null)
    {
        return volume / VolumeUnitsList[symbol ?? volumeUnitsSelected];
    }

    /// <summary>
    /// Splits "volume/time" and combines the two single-unit factors: for "μL/min", 1 mL/s becomes
    /// 1 × 1000 / (1/60) = 60000. A null symbol makes both parts null, so the selected volume and
    /// time units are used. A symbol with no '/' feeds the same text to both lookups, and the time
    /// lookup throws unless that text is also a time key.
    /// </summary>
    public static double FlowConversionFromBase(double flow, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');

        var volumeSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        return flow * VolumeConversionFromBase(1, volumeSymbol) / TimeConversionFromBase(1, timeSymbol);
    }

    /// <summary>
    /// Reverses FlowConversionFromBase by dividing by the volume factor and multiplying by the time
    /// factor: 60000 μL/min returns 1 mL/s.
    /// </summary>
    public static double FlowConversionToBase(double flow, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');
        var volumeSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        return flow / VolumeConversionFromBase(1, volumeSymbol) * TimeConversionFromBase(1, timeSymbol);
    }

    /// <summary>
    /// Same split as flow, with pressure in the numerator: 1 kPa/s as "psi/min" is 1 × 0.145038 /
    /// (1/60) ≈ 8.702.
    /// </summary>
    public static double PressureRampConversionFromBase(double value, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');
        var pressureSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        return value * PressureConversionFromBase(1, pressureSymbol) / TimeConversionFromBase(1, timeSymbol);
    }

    public static double PressureRampConversionToBase(double value, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');
        var pressureSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        return value / PressureConversionFromBase(1, pressureSymbol) * TimeConversionFromBase(1, timeSymbol);
    }

    #endregion

    #region Time

    /// <summary>
    /// Factors are seconds per unit, the reverse of the other tables, so TimeConversionFromBase
    /// divides and ToBase multiplies; "h" is 3600, "day" is 86400 and "year" uses 365.25 days.
    /// </summary>
    private static Dictionary<string, double> timeUnitsList = new()
    {
        { "s", 1 }, { "ms", .001 }, { "min", 60 }, { "h", 60 * 60 }, { "day", 24 * 60 * 60 },
        { "week", 24 * 60 * 60 * 7 }, { "year", 365.25 * 24 * 60 * 60 }
    };

    private static string timeUnitsSelected = "s";

    /// <summary>
    /// Time Units list
    /// </summary>
    public static Dictionary<string, double> TimeUnitsList { get => timeUnitsList; set => timeUnitsList = value; }

    /// <summary>
    /// Time Units Used
    /// </summary>
    public string TimeUnitsSelected
    {
        get => timeUnitsSelected;
        set
        {
            if (value == null || !TimeUnitsList.ContainsKey(value))
            {
                return;
            }

            SetAndNotify(ref timeUnitsSelected, value);
            // Time appears in flow and ramp symbols, so those strings are renotified as well.
            OnPropertyChanged(nameof(TimeDisplay));
            OnPropertyChanged(nameof(FlowDisplay));
            OnPropertyChanged(nameof(FlowDisplayLabel));
            OnPropertyChanged(nameof(PressureRampDisplay));
            OnPropertyChanged(nameof(TemperatureRampDisplay));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Time Units: " + value);
        }
    }

    /// <summary>
    /// Divides seconds by the unit's length: 120 s in "min" is 120 / 60 = 2.
    /// TimeConversionFromBase(1, symbol) is therefore the per-unit multiplier used by the flow,
    /// ramp and inverse-time methods.
    /// </summary>
    public static double TimeConversionFromBase(double time, string symbol = null)
    {
        return time / TimeUnitsList[symbol ?? timeUnitsSelected];
    }

    public static double TimeConversionToBase(double time, string symbol = null)
    {
        return time * TimeUnitsList[symbol ?? timeUnitsSelected];
    }

    #endregion

    #region Temperature

    /// <summary>
    /// An instance list, unlike the static tables, and it gates only the setter; the conversion
    /// switches also accept "C" and "F" without the degree sign.
    /// </summary>
    private readonly List<string> temperatureUnitsList = new(3) { "°C", "K", "°F" };

    private static string temperatureUnitsSelected = "°C";

    /// <summary>
    /// Temperature Units list
    /// </summary>
    public List<string> TemperatureUnitsList => temperatureUnitsList;

    /// <summary>
    /// Temperature Units Used
    /// </summary>
    public string TemperatureUnitsSelected
    {
        get => temperatureUnitsSelected;
        set
        {
            // Rejects null and any symbol not in TemperatureUnitsList, leaving the selection and
            // all notices untouched.
            if (value == null || !TemperatureUnitsList.Contains(value))
            {
                return;
            }

            SetAndNotify(ref temperatureUnitsSelected, value);
            OnPropertyChanged(nameof(TemperatureDisplay));
            OnPropertyChanged(nameof(TemperatureDisplayLabel));
            OnPropertyChanged(nameof(TemperatureRampDisplay));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Temperature Units: " + value);
        }
    }

    /// <summary>
    /// Temperature uses an offset rather than a factor, so this switches on the symbol: 25 °C gives
    /// 298.15 K and 25 × 1.8 + 32 = 77 °F. An unrecognised symbol falls to default and returns the
    /// value unchanged instead of throwing.
    /// </summary>
    public static double TemperatureConversionFromBase(double Temperature, string symbol = null)
    {
        switch (symbol ?? temperatureUnitsSelected)
        {
            case "C":
            case "°C":
                return Temperature;
            case "K":
                return Temperature + 273.15;
            case "°F":
            case "F":
                return (Temperature * 1.8) + 32;
            default:
                return Temperature;
        }
    }

    /// <summary>
    /// Reverses the offset: 77 °F gives (77 − 32) / 1.8 = 25 °C, and 298.15 K gives 25 °C; unknown
    /// symbols pass the value through.
    /// </summary>
    public static double TemperatureConversionToBase(double Temperature, string symbol = null)
    {
        switch (symbol ?? temperatureUnitsSelected)
        {
            case "C":
            case "°C":
                return Temperature;
            case "K":
                return Temperature - 273.15;
            case "°F":
            case "F":
                return (Temperature - 32) / 1.8;
            default:
                return Temperature;
        }
    }

    /// <summary>
    /// A rate is a temperature difference, so the offset is cancelled by using From(1) − From(0) as
    /// the scale: 1.8 for °F and 1 for K or °C. For "°F/min", 1 °C/s becomes 1 × 1.8 / (1/60) =
    /// 108.
    /// </summary>
    public static double TemperatureRampConversionFromBase(double value, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');
        var temperatureSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        var temperatureScale = TemperatureConversionFromBase(1, temperatureSymbol) - TemperatureConversionFromBase(0, temperatureSymbol);
        return value * temperatureScale / TimeConversionFromBase(1, timeSymbol);
    }

    /// <summary>
    /// Divides by the same offset-free scale and multiplies by the time factor, so 108 °F/min
    /// returns 1 °C/s.
    /// </summary>
    public static double TemperatureRampConversionToBase(double value, string symbol = null)
    {
        var splitSymbol = symbol?.Split('/');
        var temperatureSymbol = splitSymbol?.First();
        var timeSymbol = splitSymbol?.Last();
        var temperatureScale = TemperatureConversionFromBase(1, temperatureSymbol) - TemperatureConversionFromBase(0, temperatureSymbol);
        return value / temperatureScale * TimeConversionFromBase(1, timeSymbol);
    }

    #endregion

    #region InverseTime

    /// <summary>
    /// Per-time values grow with the unit's length: 1 per second in "min" is 1 / (1/60) = 60 per
    /// minute. Only the dimension dispatchers below call these, and they pass a bare time symbol.
    /// </summary>
    private static double InverseTimeConversionFromBase(double value, string symbol = null)
    {
        return value / TimeConversionFromBase(1, symbol);
    }

    private static double InverseTimeConversionToBase(double value, string symbol = null)
    {
        return value * TimeConversionFromBase(1, symbol);
    }

    #endregion

    #region Density

    /// <summary>
    /// Factors are units per g/mL: 1.2 g/mL is 1200 kg/m³, and g/cm³ equals g/mL.
    /// </summary>
    private static readonly Dictionary<string, double> densityUnitsList = new()
    {
        { "g/mL", 1 },
        { "g/cm³", 1 },
        { "kg/m³", 1000 },
    };

    private static string densityUnitsSelected = "g/mL";

    /// <summary>
    /// Density Units list
    /// </summary>
    public static Dictionary<string, double> DensityUnitsList => densityUnitsList;

    /// <summary>
    /// Density Units currently Used
    /// </summary>
    public string DensityUnitsSelected
    {
        get => densityUnitsSelected;
        set
        {
            if (value == null || !DensityUnitsList.ContainsKey(value))
            {
                return;
            }

            SetAndNotify(ref densityUnitsSelected, value);
            OnPropertyChanged(nameof(DensityDisplay));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Density Units: " + value);
        }
    }

    /// <summary>
    /// Takes no symbol and always uses the selected density unit, unlike DensityConversionToBase,
    /// which accepts one.
    /// </summary>
    public static double DensityConversionFromBase(double Density)
    {
        return Density * DensityUnitsList[densityUnitsSelected];
    }

    public static double DensityConversionToBase(double Density, string symbol = null)
    {
        return Density / DensityUnitsList[symbol ?? densityUnitsSelected];
    }
    #endregion

    #region Viscosity

    /// <summary>
    /// Holds only cP, so the setter accepts only "cP" and every viscosity conversion multiplies or
    /// divides by 1.
    /// </summary>
    private static readonly Dictionary<string, double> viscosityUnitsList = new()
    {
        { "cP", 1 },
    };

    private static string viscosityUnitsSelected = "cP";

    /// <summary>
    /// Viscosity Units list
    /// </summary>
    public static Dictionary<string, double> ViscosityUnitsList => viscosityUnitsList;

    /// <summary>
    /// Viscosity Units currently Used
    /// </summary>
    public string ViscosityUnitsSelected
    {
        get => viscosityUnitsSelected;
        set
        {
            if (value == null || !ViscosityUnitsList.ContainsKey(value))
            {
                return;
            }

            SetAndNotify(ref viscosityUnitsSelected, value);
            OnPropertyChanged(nameof(ViscosityDisplay));
            BaseUnitsChanged?.Invoke(this, new EventArgs());
            AuditLogger.Info("Viscosity Units: " + value);
        }
    }

    /// <summary>
    /// Like density, the FromBase direction reads only the selected unit.
    /// </summary>
    public static double ViscosityConversionFromBase(double Viscosity)
    {
        return Viscosity * ViscosityUnitsList[viscosityUnitsSelected];
    }

    public static double ViscosityConversionToBase(double Viscosity, string symbol = null)
    {
        return Viscosity / ViscosityUnitsList[symbol ?? viscosityUnitsSelected];
    }
    #endregion

    #region DisplayUnits

    /// <summary>
    /// Fixed at "V"; no voltage unit can be selected and the Voltage dimension is passed through
    /// unconverted.
    /// </summary>
    public static string VoltageDisplay => "V"; //Voltage units are disabled for now

    public string VolumeDisplay => VolumeUnitsSelected;

    public string TimeDisplay => TimeUnitsSelected;

    public string PressureDisplay => PressureUnitsSelected;

    public string TemperatureDisplay => TemperatureUnitsSelected;

    public string DensityDisplay => DensityUnitsSelected;

    public string ViscosityDisplay => ViscosityUnitsSelected;

    public static string DistanceDisplay => "mm";

    public static string PositionDisplay => "pos";

    /// <summary>
    /// Compound labels are built from the current selections, for example "μL/min"; the unit
    /// setters renotify them because nothing else does.
    /// </summary>
    public string FlowDisplay => $"{VolumeUnitsSelected}/{TimeUnitsSelected}";

    public string PressureRampDisplay => $"{PressureUnitsSelected}/{TimeUnitsSelected}";

    public string TemperatureRampDisplay => $"{TemperatureUnitsSelected}/{TimeUnitsSelected}";

    public string VoltagePerPressureDisplay => $"{VoltageDisplay}/{PressureUnitsSelected}";

    public string PressureDisplayLabel => $"Pressure: ({PressureDisplay})";

    public string FlowDisplayLabel => $"Flow: ({FlowDisplay})";

    public string TemperatureDisplayLabel => $"Temperature: ({TemperatureDisplay})";

    public string ViscosityDisplayLabel => $"Viscosity: ({ViscosityDisplay})";

    public string DensityDisplayLabel => $"Density: ({DensityDisplay})";

    #endregion

    /// <summary>
    /// Turns a value given in symbol (or in the selected unit when symbol is null) into base units
    /// for the named dimension. Names are matched exactly; Dimensionless, Mass, Length,
    /// Lithography, Permeability, Voltage and any unknown name return the value untouched.
    /// </summary>
    public static double ConvertUnitToBase(double value, string dimension, string symbol = null)
    {
        try
        {
            switch (dimension)
            {
                // No Unit Conversion
                case "Dimensionless":
                case "Mass":
                    return value;
                // Pressure Units
                case "Pressure":
                    return PressureConversionToBase(value, symbol);
                case "Temperature":
                    return TemperatureConversionToBase(value, symbol);
                // Time Units
                case "Time":
                    return TimeConversionToBase(value, symbol);
                // Length Units
                case "Length":
                    return value;
                // Pressure/Time Units
                case "Pressure Change Rate":
                    return PressureRampConversionToBase(value, symbol);
                case "Temperature Change Rate":
                    return TemperatureRampConversionToBase(value, symbol);
                // Volume/Time Units
                case "Flow Rate":
                    return FlowConversionToBase(value, symbol);
                case "Lithography":
                case "Permeability":
                    return value;
                case "Viscosity":
                    return ViscosityConversionToBase(value, symbol);
                case "Density":
                    return DensityConversionToBase(value, symbol);
                case "Volume":
                    return VolumeConversionToBase(value, symbol);
                case "Voltage":
                    return value;
                // 1/Time Units
                case "Inverse Time":
                    // Inverse-time symbols arrive as "1/min"; the text after the last '/' is the
                    // time unit, and a null symbol stays null so the selected time unit is used.
                    return InverseTimeConversionToBase(value, symbol?.Split('/').Last());
                default:
                    return value;
            }
        }
        catch (Exception e)
        {
            // Any exception, such as a symbol missing from a lookup table, is logged and the input
            // is returned unconverted, so a failed conversion looks the same to the caller as a
            // pass-through dimension.
            AuditLogger.Info($"Tried to convert '{symbol}' of dimension '{dimension}' (value: '{value}')" + e.Message);
            return value;
        }
    }

    /// <summary>
    /// Always converts into the currently selected units, since there is no symbol parameter; pair
    /// the result with GetCurrentSymbolForDimension for its label. Pass-through dimensions and the
    /// log-and-return-input failure path match ConvertUnitToBase.
    /// </summary>
    public static double ConvertUnitFromBase(double value, string dimension)
    {
        try
        {
            switch (dimension)
            {
                case "Dimensionless":
                case "Mass":
                    return value;
                case "Pressure":
                    return PressureConversionFromBase(value);
                case "Temperature":
                    return TemperatureConversionFromBase(value);
                case "Time":
                    return TimeConversionFromBase(value);
                case "Length":
                    return value;
                case "Pressure Change Rate":
                    return PressureRampConversionFromBase(value);

                case "Temperature Change Rate":
                    return TemperatureRampConversionFromBase(value);
                case "Flow Rate":
                    return FlowConversionFromBase(value);
                case "Lithography":
                case "Permeability":
                    return value;
                case "Viscosity":
                    return ViscosityConversionFromBase(value);
                case "Density":
                    return DensityConversionFromBase(value);
                case "Volume":
                    return VolumeConversionFromBase(value);
                case "Voltage":
                    return value;
                case "Inverse Time":
                    return InverseTimeConversionFromBase(value);
                default:
                    return value;
            }
        }
        catch (Exception e)
        {
            AuditLogger.Info($"Tried to convert dimension '{dimension}' (value: '{value}')" + e.Message);
            return value;
        }
    }

    /// <summary>
    /// Returns the symbol that ConvertUnitFromBase currently produces for a dimension, composed as
    /// "a/b" for rates and "1/t" for inverse time. Pass-through dimensions return null, except
    /// Voltage, which returns "V".
    /// </summary>
    public static string GetCurrentSymbolForDimension(string dimension)
    {
        try
        {
            switch (dimension)
            {
                // No Unit Conversion
                case "Dimensionless":
                case "Mass":
                    return null;
                // Pressure Units
                case "Pressure":
                    return pressureUnitsSelected;
                case "Temperature":
                    return temperatureUnitsSelected;
                // Time Units
                case "Time":
                    return timeUnitsSelected;
                // Length Units
                case "Length":
                    return null;

                // Pressure/Time Units
                case "Pressure Change Rate":
                    return pressureUnitsSelected + "/" + timeUnitsSelected;
                case "Temperature Change Rate":
                    return temperatureUnitsSelected + "/" + timeUnitsSelected;
                // Volume/Time Units
                case "Flow Rate":
                    return volumeUnitsSelected + "/" + timeUnitsSelected;
                case "Lithography":
                case "Permeability":
                    return null;
                case "Viscosity":
                    return viscosityUnitsSelected;
                case "Density":
                    return densityUnitsSelected;
                case "Volume":
                    return volumeUnitsSelected;
                case "Voltage":
                    return "V";
                // 1/Time Units
                case "Inverse Time":
                    // The "1/" prefix is what ConvertUnitToBase strips off with Split('/').Last().
                    return "1/" + timeUnitsSelected;
                default:
                    return null;
            }
        }
        catch (Exception e)
        {
            AuditLogger.Info("Tried to get symbol of dimension '" + dimension + "'" + e.Message);
            return null;
        }
    }
}
