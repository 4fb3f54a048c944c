/*
 * Lists the bath's error and warning codes as enum members, each with a Description attribute
 * holding readable text. ParseSerialStatus uses it when a status reply starts with "-": the digits
 * after the dash become the code. Only numbers defined here pass Enum.IsDefined. The matched
 * member's name and its Description text then form the status message. The Description() call on a
 * member comes from GeneralServices.
 */
using GeneralServices;
using System.ComponentModel;
using System.Reflection.Metadata;

namespace CalsaLin
{
    /// <summary>
    /// Values are not contiguous. No member exists for 16 to 19, 26 to 29, 31, 32 or 34 to 39. A
    /// reply such as "-17" therefore fails Enum.IsDefined and ParseSerialStatus returns "Invalid
    /// status code format.".
    /// </summary>
    public enum JulaboMESerialErrors
    {
        //Errors
        [Description("Low liquid level alarm.")]
        Low_Level_Alarm = 1,
        [Description("Control cable of the refrigerated circulator or MVS solenoid valve controller short-circuited or interrupted.")]
        Refrigerator_Alarm = 2,
        [Description("High temperature warning.")]
        Excess_Temperature_Warning = 3,
        [Description("Low temperature warning.")]
        Low_Temperature_Warning = 4,
        [Description("Working temperature sensor short-circuited or interrupted.")]
        Working_Sensor_Alarm = 5,
        [Description("Sensor difference alarm. Working temperature and safety sensors report a temperature difference of more than 35 K.")]
        Sensor_Difference_Alarm = 6,
        [Description("Internal error when reading or writing the I2C bus.")]
        I2C_Bus_Error = 7,
        /// <summary>
        /// Worked example: the reply "-08 ..." has its dash trimmed and its leading digits "08"
        /// taken, which parses to 8. ParseSerialStatus then returns "8 Invalid_Command : Invalid
        /// command.".
        /// </summary>
        [Description("Invalid command.")]
        Invalid_Command = 8,
        [Description("Invalid command in current operating mode.")]
        Command_Not_Allowed_In_Current_Operating_Mode = 9,
        [Description("Entered value too small.")]
        Value_Too_Small = 10,
        [Description("Entered value too large.")]
        Value_Too_Large = 11,
        [Description("Error in A/D converter.")]
        Temperature_Measurement_Alarm = 12,
        [Description("Value lies outside the adjusted range for the high and low temperature warning limits. But value is stored.")]
        Warning_Value_Exceeds_Temperature_Limits = 13,
        [Description("Excess temperature protector alarm.")]
        Excess_Temperature_Protector_Alarm = 14,
        [Description("External control selected, but external Pt100 sensor not connected.")]
        External_Sensor_Alarm = 15,


        //Warnings
        [Description("Cooling of the condenser is affected. Clean air-cooled condenser. Check the flow rate and cooling water temperature on water-cooled condenser.")]
        Warning_Clean_Condenser_Or_Check_Cooling_Water_Circuit_Of_Refrigerator = 20,
        [Description("Compressor stage 1 does not work.")]
        Warning_Compressor_Stage_1_Does_Not_Work = 21,
        [Description("Compressor stage 2 does not work.")]
        Warning_Compressor_Stage_2_Does_Not_Work = 22,
        [Description("Excess temperature on compressor stage 1.")]
        Warning_High_Temperature_On_Compressor_Stage_1 = 23,
        [Description("Excess temperature on compressor stage 2.")]
        Warning_High_Temperature_On_Compressor_Stage_2 = 24,
        [Description("Error in the cooling machine.")]
        Refrigerator_Warning = 25,
        /// <summary>
        /// The code only reports this text in the status message; nothing here responds to it.
        /// </summary>
        [Description("The configuration of the circulator does not conform to its present use. Press OK to automatically perform a single modification of the configuration.")]
        Configuration_Error_Confirm_By_Pressing_Ok_On_Circulator = 30,
        [Description("Excess temperature sensor short-circuited or interrupted.")]
        Safety_Sensor_Alarm = 33,
        [Description("Low liquid level warning in the internal reservoir.")]
        Niveau_Level_Warnung = 40,
    }
}
