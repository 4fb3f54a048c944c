/*
 * Moves the Control held in a Thumb's DataContext across a Canvas by adding each drag delta to its
 * Canvas.Left and Canvas.Top; any other DataContext makes dragging do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UIComponents
{
    public class MoveThumb : Thumb
    {
        public MoveThumb()
        {
            DragDelta += MoveThumb_DragDelta;
        }

        private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (DataContext is Control element)
            {
                // An unset Canvas.Left or Canvas.Top reads as NaN, and NaN plus a delta stays NaN.
                double currentLeft = Canvas.GetLeft(element);
                double currentTop = Canvas.GetTop(element);

                Canvas.SetLeft(element, currentLeft + e.HorizontalChange);
                Canvas.SetTop(element, currentTop + e.VerticalChange);
            }
        }
    }
}
