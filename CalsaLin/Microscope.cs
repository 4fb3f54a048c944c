/*
 * Lists microscope filter cubes and objectives; Description attributes supply display text where
 * names need spaces or magnification labels, and None aliases Empty.
 */
using System.ComponentModel;

namespace CalsaLin
{
    public enum CubeType
    {
        Empty,
        Brightfield,
        Darkfield,
        FitC,
        ReDapi,
        [Description("Texas Red")]
        Texas_Red,
        Auramine,
        [Description("Cross Polar")]
        Cross_Polar,
        /// <summary>
        /// None has Empty's value, so parsing or comparing treats them as one member.
        /// </summary>
        [Description("Empty")]
        None = Empty,
    }

    public enum ObjectiveType
    {
        /// <summary>
        /// The numeric value is the magnification rounded down, so One_Quarter_X is 1 for 1.25X.
        /// </summary>
        Empty = 0,
        [Description("1.25X")]
        One_Quarter_X = 1,
        [Description("2X")]
        Two_X = 2,
        [Description("5X")]
        Five_X = 5,
        [Description("10X")]
        Ten_X = 10,
        [Description("20X")]
        Twenty_X = 20,
        [Description("50X")]
        Fifty_X = 50,
        /// <summary>
        /// Shares value 0 with Empty, so both names denote the same objective value.
        /// </summary>
        [Description("Empty")]
        None = Empty,
    }
}
