/*
 * Lists graph time spans whose numeric values are seconds, with display text in Description
 * attributes.
 */
using System.ComponentModel;

namespace CalsaLin
{
    /// <summary>
    /// Each value is in seconds: OneHour is 60 × 60 = 3600 and SevenDays is 7 × 86400 = 604800. No
    /// member is 0, so default(GraphTime) has no name.
    /// </summary>
    public enum GraphTime
    {
        [Description("5 min")]
        FiveMinutes = 300,
        [Description("10 min")]
        TenMinutes = 600,
        [Description("30 min")]
        ThirtyMinutes = 1800,
        [Description("1 hour")]
        OneHour = 3600,
        [Description("4 hours")]
        FourHours = 14400,
        [Description("8 hours")]
        EightHours = 28800,
        [Description("12 hours")]
        TwelveHours = 43200,
        [Description("24 hours")]
        TwentyFourHours = 86400,
        [Description("72 Hours")]
        SeventyTwoHours = 259200,
        [Description("7 days")]
        SevenDays = 604800,
        [Description("14 days")]
        FourteenDays = 1209600,
    }
}
