/*
 * Defines the command strings that JulaboSerialWaterBath writes to the bath's serial port, one
 * command per line. Constants ending in a space are set commands: the caller appends the value.
 * Set commands with no trailing space already carry their value and are sent whole. Read commands
 * have no argument, and the bath answers each with a line that SendSerial collects until "\r\n".
 * The out_ prefixes are repeated in the water bath's PossibleTerminators list.
 */
using System.Net.NetworkInformation;

namespace CalsaLin
{
    public class JulaboMESerialConstants
    {
        /// <summary>
        /// A mode command is sent complete. Start, Stop and the setpoint setter send these with
        /// get_result false, so no reply is read back.
        /// </summary>
        public const string SET_STPT_1_CONTROL_CMD = "out_mode_01 0";
        public const string SET_INTERNAL_CONTROL_CMD = "out_mode_04 0";
        public const string SET_EXTERNAL_CONTROL_CMD = "out_mode_04 1";
        public const string SET_STOP_UNIT_CMD = "out_mode_05 0";
        public const string SET_START_UNIT_CMD = "out_mode_05 1";
        public const string SET_PERIODIC_RAMP_CONTROL_CMD = "out_mode_08 0";
        public const string SET_STANDARD_RAMP_CONTROL_CMD = "out_mode_08 1";
        
        /// <summary>
        /// The trailing space separates the command from its value: SET_TEMP_STPT_1_CMD + 25.46
        /// becomes "out_sp_00 25.46".
        /// </summary>
        public const string SET_TEMP_STPT_1_CMD = "out_sp_00 ";
        public const string SET_TEMP_STPT_2_CMD = "out_sp_01 ";
        public const string SET_TEMP_STPT_3_CMD = "out_sp_02 ";
        public const string SET_HIGH_TEMP_LIMIT_CMD = "out_sp_03 ";
        public const string SET_LOW_TEMP_LIMIT_CMD = "out_sp_04 ";

        /// <summary>
        /// The out_par numbers 06 to 16 match the in_par read commands below with the same number,
        /// so a value written here can be read back with the matching read command.
        /// </summary>
        public const string SET_XP_INTERNAL_PARAM_CMD = "out_par_06 ";
        public const string SET_TN_INTERNAL_PARAM_CMD = "out_par_07 ";
        public const string SET_TV_INTERNAL_PARAM_CMD = "out_par_08 ";
        
        public const string SET_XP_EXTERNAL_PARAM_CMD = "out_par_09 ";
        public const string SET_PROP_EXTERNAL_PARAM_CMD = "out_par_10 ";
        public const string SET_TN_EXTERNAL_PARAM_CMD = "out_par_11 ";
        public const string SET_TV_EXTERNAL_PARAM_CMD = "out_par_12 ";

        public const string SET_MAX_TEMP_INTERNAL_CMD = "out_par_13 ";
        public const string SET_MIN_TEMP_INTERNAL_CMD = "out_par_14 ";
        public const string SET_BAND_UPPER_TEMP_CMD = "out_par_15 ";
        public const string SET_BAND_LOWER_TEMP_CMD = "out_par_16 ";



        /// <summary>
        /// Read commands are sent alone. The polling loop parses most replies as a double and
        /// parses the status reply with ParseSerialStatus.
        /// </summary>
        public const string READ_VERSION_CMD = "version";
        public const string READ_STATUS_CMD = "status";
        public const string READ_BATH_TEMP_CMD = "in_pv_00";
        public const string READ_HEAT_PWR_CMD = "in_pv_01";
        public const string READ_EXT_TEMP_CMD = "in_pv_02";
        public const string READ_SAFETY_TEMP_CMD = "in_pv_03";
        public const string READ_EXCESS_TEMP_STPT_CMD = "in_pv_04";
        /// <summary>
        /// in_sp_00 to in_sp_04 pair with out_sp_00 to out_sp_04 above. The polling loop reads
        /// in_sp_00 back into the base setpoint.
        /// </summary>
        public const string READ_STPT_1_CMD = "in_sp_00";
        public const string READ_STPT_2_CMD = "in_sp_01";
        public const string READ_STPT_3_CMD = "in_sp_02";
        public const string READ_HIGH_TEMP_LIMIT_CMD = "in_sp_03";
        public const string READ_LOW_TEMP_LIMIT_CMD = "in_sp_04";
        public const string READ_PUMP_STAGE_CMD = "in_sp_07";
        public const string READ_TE_CMD = "in_par_01";
        public const string READ_SI_CMD = "in_par_02";
        public const string READ_TI_CMD = "in_par_03";
        public const string READ_COSPEED_CMD = "in_par_04";
        public const string READ_FACTOR_CMD = "in_par_05";
        public const string READ_XP_INTERNAL_CMD = "in_par_06";
        public const string READ_TN_INTERNAL_CMD = "in_par_07";
        public const string READ_TV_INTERNAL_CMD = "in_par_08";
        public const string READ_XP_CASCADE_CMD = "in_par_09";
        public const string READ_PROP_CASCADE_CMD = "in_par_10";
        public const string READ_TN_CASCADE_CMD = "in_par_11";
        public const string READ_TV_CASCADE_CMD = "in_par_12";
        public const string READ_MAX_TEMP_INTERNAL_CMD = "in_par_13";
        public const string READ_MIN_TEMP_INTERNAL_CMD = "in_par_14";
        public const string READ_BAND_UPPER_CMD = "in_par_15";
        public const string READ_BAND_LOWER_CMD = "in_par_16";
        /// <summary>
        /// The in_mode numbers 01, 04, 05 and 08 match the out_mode set commands at the top of the
        /// class.
        /// </summary>
        public const string READ_SELECTED_SETPOINT_CMD = "in_mode_01";
        public const string READ_TEMP_CONTROL_MODE_CMD = "in_mode_04";
        public const string READ_CIRCULATOR_CONDITION_CMD = "in_mode_05";
        public const string READ_CONTROL_DYNAMICS_CMD = "in_mode_08";


    }
}
