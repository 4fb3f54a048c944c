/*
 * Lists light source operating modes, with Description text for each.
 */
using System.ComponentModel;

namespace CalsaLin
{
    /// <summary>
    /// The numbers don't follow declaration order: PULSE is 2 and Shutter_On_Acq is 3, so stored
    /// values map by number. Manual is 0, which makes it and its alias Empty the default.
    /// </summary>
    public enum LightSourceMode
    {
        [Description("Light Source can only be operated manually.")]
        Manual = 0,
        [Description("Light Source will remain on, unless manual off.")]
        Always_On = 1,
        [Description("Light Source will shutter on/off only when saving an image to file.")]
        Shutter_On_Acq = 3,
        [Description("Light Source will be disabled and cannot be manually operated from Autobench.")]
        Always_Off = 4,
        [Description("Light Source will pulse: the shutter opens for each auto-stage step and closes after it.")]
        PULSE = 2,

        // Other names callers use for the members above.
        [Description("Light Source can only be operated manually.")]
        Empty = Manual,
        /// <summary>
        /// Three aliases share the value 3, so Enum.ToString of Shutter_On_Acq may return any of
        /// the four names.
        /// </summary>
        [Description("Light Source will shutter on/off only when saving an image to file.")]
        ShutterOnAcquisition = Shutter_On_Acq,
        [Description("Light Source will shutter on/off only when saving an image to file.")]
        Dynamic = Shutter_On_Acq,
        [Description("Light Source will shutter on/off only when saving an image to file.")]
        ExternalTrigger = Shutter_On_Acq,
    }
}
