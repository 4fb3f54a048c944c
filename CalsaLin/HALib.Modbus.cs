using System;

namespace CalsaLin;

/// <summary>
/// Register helpers of the Modbus devices: status bits, position deadbands and the value formats
/// of the Peldenor temperature controllers.
/// </summary>
public static partial class HALib
{
    /// <summary>
    /// True when the given bit (0 = least significant) of a register is set.
    /// </summary>
    public static bool GetBit(ushort register, int bit) => ((register >> bit) & 1) == 1;

    /// <summary>
    /// True when a position read back lies within a number of tolerance steps of its target, e.g.
    /// 1000 against 1090 with a tolerance of 32 and 3 steps (96 counts) is within.
    /// </summary>
    public static bool IsWithinDeadband(ushort position, ushort target, int tolerance, int steps) =>
        Math.Abs(position - target) <= tolerance * steps;

    /// <summary>
    /// A value of one register in tenths, signed in two's complement: 0x0173 gives 37.1, 0xFFCE
    /// gives -5.0 (the plain controllers' process value, setpoint and offset registers).
    /// </summary>
    public static float ConvertSignedBoundUshortToFloat(this ushort register) => (short)register / 10f;

    /// <summary>
    /// The register form of <see cref="ConvertSignedBoundUshortToFloat"/>: tenths rounded half away
    /// from zero, bound to the signed 16-bit range, e.g. -5 gives 0xFFCE.
    /// </summary>
    public static ushort ConvertFloatToSignedBoundUshort(this float value) =>
        (ushort)(short)Math.Clamp(Math.Round(value * 10.0, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);

    /// <summary>
    /// An IEEE 754 single held in two registers, high word first as the Platinum controllers send
    /// their two-register values: 0x4214, 0x0000 gives 37.0.
    /// </summary>
    public static float ConvertUshortsToFloatIEEE_Peldenor(ushort highWord, ushort lowWord) =>
        BitConverter.Int32BitsToSingle((highWord << 16) | lowWord);

    /// <summary>
    /// The two registers of <see cref="ConvertUshortsToFloatIEEE_Peldenor"/>, high word first.
    /// </summary>
    public static ushort[] ConvertFloatToUShortsIEEE_Peldenor(float value)
    {
        int bits = BitConverter.SingleToInt32Bits(value);
        return [(ushort)(bits >> 16), (ushort)bits];
    }
}
