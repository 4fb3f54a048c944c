/*
 * Rectangle tests in WPF coordinates: whether a point lies inside or outside a box given by two
 * corners, whether it lies over a control placed on a Canvas, and whether two boxes overlap.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    public static partial class UIHelper
    {
        /// <summary>
        /// Edges count as inside. boundary1 must be the top-left corner and boundary2 the
        /// bottom-right, since reversed corners make every point fail; with (0,0)-(100,100), the
        /// point (100,50) is inside.
        /// </summary>
        public static bool IsPointInsideBox(in Point pt, in Point boundary1, in Point boundary2)
        {
            return pt.X >= boundary1.X && pt.X <= boundary2.X &&
                   pt.Y >= boundary1.Y && pt.Y <= boundary2.Y;
        }
        public static bool IsPointOutsideBox(in Point pt, in Point boundary1, in Point boundary2)
        {
            // Compares each coordinate against its own bounds,
            // e.g. bounds (0,0)-(100,100) with point (50,120) is outside.
            return pt.X < boundary1.X || pt.X > boundary2.X || pt.Y < boundary1.Y || pt.Y > boundary2.Y;
        }
        public static bool IsPointInsideControl(in Point pt, FrameworkElement controlToCheck)
        {
            // Uses ActualWidth/ActualHeight, so a control without explicit size
            // is measured by its laid-out size.
            return IsPointInsideBox(pt, new Point(Canvas.GetLeft(controlToCheck), Canvas.GetTop(controlToCheck)), new Point(Canvas.GetLeft(controlToCheck) + controlToCheck.ActualWidth, Canvas.GetTop(controlToCheck) + controlToCheck.ActualHeight));
        }
        /// <summary>
        /// Each box's corners may come in either order because min/max sorts them. The strict &lt;
        /// means boxes that only touch do not overlap: X ranges 0-10 and 10-20 give max 10 &lt; min
        /// 10, which is false.
        /// </summary>
        public static bool BoxesOverlap(double box1Xleft, double box1Xright, double box1Yup, double box1Ydown, double box2Xleft, double box2Xright, double box2Yup, double box2Ydown)
        {
            return Math.Max(Math.Min(box1Xleft, box1Xright), Math.Min(box2Xleft, box2Xright)) < Math.Min(Math.Max(box1Xleft, box1Xright), Math.Max(box2Xleft, box2Xright)) &&
           Math.Max(Math.Min(box1Yup, box1Ydown), Math.Min(box2Yup, box2Ydown)) < Math.Min(Math.Max(box1Yup, box1Ydown), Math.Max(box2Yup, box2Ydown));
        }
    }
}
