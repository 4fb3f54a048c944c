/*
 * Each extension passes its value, and its symbol where it takes one, straight to the Units method
 * of the same name and returns that result unchanged. No conversion is done here, so any change to
 * a conversion belongs in Units.
 */
namespace CalsaLin;

/// <summary>
/// The conversions of <see cref="Units"/> written on the value, e.g. <c>pressure.PressureConversionFromBase()</c>.
/// A null symbol means the selected display unit.
/// </summary>
public static class UnitsExtensions
{
    public static double PressureConversionFromBase(this double value, string symbol = null) => Units.PressureConversionFromBase(value, symbol);

    public static double PressureConversionToBase(this double value, string symbol = null) => Units.PressureConversionToBase(value, symbol);

    public static double TemperatureConversionFromBase(this double value, string symbol = null) => Units.TemperatureConversionFromBase(value, symbol);

    public static double TemperatureConversionToBase(this double value, string symbol = null) => Units.TemperatureConversionToBase(value, symbol);

    public static double TimeConversionFromBase(this double value, string symbol = null) => Units.TimeConversionFromBase(value, symbol);

    public static double TimeConversionToBase(this double value, string symbol = null) => Units.TimeConversionToBase(value, symbol);

    /// <summary>
    /// Unlike the pressure, temperature and time methods above, this method and the three below
    /// take no symbol, so a caller cannot pick a unit per call.
    /// </summary>
    public static double DensityConversionFromBase(this double value) => Units.DensityConversionFromBase(value);

    public static double ViscosityConversionFromBase(this double value) => Units.ViscosityConversionFromBase(value);

    /// <summary>
    /// Among the conversions without a symbol, only volts per pressure has a ToBase method here;
    /// density and viscosity convert in the FromBase direction only.
    /// </summary>
    public static double VoltsPerPressureConversionFromBase(this double value) => Units.VoltsPerPressureConversionFromBase(value);

    public static double VoltsPerPressureConversionToBase(this double value) => Units.VoltsPerPressureConversionToBase(value);
}
