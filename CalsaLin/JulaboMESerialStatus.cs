/*
 * Maps the leading number of a status reply with no dash to a description; ParseSerialStatus sets
 * Running to true for 1 and 3 and to false for 0 and 2.
 */
using System.ComponentModel;

namespace CalsaLin
{
    public enum JulaboMESerialStatus
    {
        //Status Messages;
        [Description("Manual Stop")]
        Manual_Stop = 0,
        [Description("Manual Start")]
        Manual_Start = 1,
        [Description("Remote Stop")]
        Remote_Stop = 2,
        [Description("Remote Start")]
        Remote_Start = 3,

    }
   
}
