// Part of the stand-in for Syncfusion.SfInput.Wpf (paid, not served here); it also gives the namespace
// Syncfusion.Windows.Controls, which Autobench's code imports. Maps slider values to positions along
// a horizontal track and back.
namespace Syncfusion.Windows.Controls;

internal readonly record struct SliderTrack(double Left, double Right, double Minimum, double Maximum)
{
    public double ToX(double value) =>
        Maximum > Minimum ? Left + (Math.Clamp(value, Minimum, Maximum) - Minimum) / (Maximum - Minimum) * (Right - Left) : Left;

    public double ToValue(double x) =>
        Right > Left ? Minimum + Math.Clamp((x - Left) / (Right - Left), 0, 1) * (Maximum - Minimum) : Minimum;
}
