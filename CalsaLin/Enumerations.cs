using System.ComponentModel;

namespace CalsaLin;

/// <summary>
/// Starts at 8, so RLY0 has the value 8 and RLY11 has 19.
/// </summary>
public enum RelayOut
{
    /// <summary>
    /// Relay 0 ie. EIO 0
    /// </summary>
    [Description("RLY0(EIO 0)")] RLY0 = 8,

    /// <summary>
    /// Relay 1 ie. EIO 1
    /// </summary>
    [Description("RLY1(EIO 1)")] RLY1,

    /// <summary>
    /// Relay 2 ie. EIO 2
    /// </summary>
    [Description("RLY2(EIO 2)")] RLY2,

    /// <summary>
    /// Relay 3 ie. EIO 3
    /// </summary>
    [Description("RLY3(EIO 3)")] RLY3,

    /// <summary>
    /// Relay 4 ie. EIO 4
    /// </summary>
    [Description("RLY4(EIO 4)")] RLY4,

    /// <summary>
    /// Relay 5 ie. EIO 5
    /// </summary>
    [Description("RLY5(EIO 5)")] RLY5,

    /// <summary>
    /// Relay 6 ie. EIO 6
    /// </summary>
    [Description("RLY6(EIO 6)")] RLY6,

    /// <summary>
    /// Relay 7 ie. EIO 7
    /// </summary>
    [Description("RLY7(EIO 7)")] RLY7,

    /// <summary>
    /// Relay 8 ie. CIO 0
    /// </summary>
    [Description("RLY8(CIO 0)")] RLY8,

    /// <summary>
    /// Relay 9 ie. CIO 1
    /// </summary>
    [Description("RLY9(CIO 1)")] RLY9,

    /// <summary>
    /// Relay 10 ie. CIO 2
    /// </summary>
    [Description("RLY10(CIO 2)")] RLY10,

    /// <summary>
    /// Relay 11 ie. CIO 3
    /// </summary>
    [Description("RLY11(CIO 3)")] RLY11
}

/// <summary>
/// AIN0 to AIN14 have values 0 to 14.
/// </summary>
public enum AnalogIn
{
    /// <summary>
    /// Analog Input 0
    /// </summary>
    AIN0,

    /// <summary>
    /// Analog Input 1
    /// </summary>
    AIN1,

    /// <summary>
    /// Analog Input 2
    /// </summary>
    AIN2,

    /// <summary>
    /// Analog Input 3
    /// </summary>
    AIN3,

    /// <summary>
    /// Analog Input 4
    /// </summary>
    AIN4,

    /// <summary>
    /// Analog Input 5
    /// </summary>
    AIN5,

    /// <summary>
    /// Analog Input 6
    /// </summary>
    AIN6,

    /// <summary>
    /// Analog Input 7
    /// </summary>
    AIN7,

    /// <summary>
    /// Analog Input 8
    /// </summary>
    AIN8,

    /// <summary>
    /// Analog Input 9
    /// </summary>
    AIN9,

    /// <summary>
    /// Analog Input 10
    /// </summary>
    AIN10,

    /// <summary>
    /// Analog Input 11
    /// </summary>
    AIN11,

    /// <summary>
    /// Analog Input 12
    /// </summary>
    AIN12,

    /// <summary>
    /// Analog Input 13
    /// </summary>
    AIN13,

    /// <summary>
    /// Analog Input 14
    /// </summary>
    AIN14,


}
