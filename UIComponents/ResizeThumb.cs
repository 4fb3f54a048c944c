/*
 * Lets a Thumb resize the control held in its DataContext on a Canvas, with the thumb's alignment
 * choosing which edge moves. Each drag step changes Height, Width and the Canvas Top/Left offsets.
 * Once loaded, the thumb binds two flags to its enclosing EditableImage, and while a flag is set,
 * drags along that axis are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace UIComponents;

public class ResizeThumb : Thumb
{
    public static readonly DependencyProperty IsXOutsideBoxProperty = DependencyProperty.Register("IsXOutsideBox",
        typeof(bool),
        typeof(ResizeThumb),
        new(false));

    public static readonly DependencyProperty IsYOutsideBoxProperty = DependencyProperty.Register("IsYOutsideBox",
        typeof(bool),
        typeof(ResizeThumb),
        new(false));

    public ResizeThumb()
    {
        DragDelta += ResizeThumb_DragDelta;
        Loaded += ResizeThumb_Loaded;
    }

    private void ResizeThumb_Loaded(object sender, RoutedEventArgs e)
    {
        // With no EditableImage above the thumb, no binding is made and both flags stay false, so
        // resizing is never blocked.
        if (sender is not DependencyObject DO)
            return;
        //find the viewing container that this part of the canvas lives in 
        EditableImage? container = UIHelper.FindParent<EditableImage>(DO);

        if (container is null)
            return;
        //bind the outside-box flags to the viewing container
        Binding isOutsideX = new("IsXOutsideBox")
        {
            Source = container,
            Mode = BindingMode.OneWay,
            NotifyOnSourceUpdated = true,
        };
        SetBinding(IsXOutsideBoxProperty, isOutsideX);
        Binding isOutsideY = new("IsYOutsideBox")
        {
            Source = container,
            Mode = BindingMode.OneWay,
            NotifyOnSourceUpdated = true,
        };
        SetBinding(IsYOutsideBoxProperty, isOutsideY);
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // A thumb whose DataContext is not a Control changes nothing, but the drag is still marked
        // handled.
        if (DataContext is Control designerItem)
        {
            switch (VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    if (IsYOutsideBox)
                        break;
                    // Capping the change at ActualHeight − MinHeight stops the item shrinking
                    // below MinHeight. Moving Top down by the same amount that Height loses keeps
                    // the bottom edge fixed.
                    double deltaV = Math.Min(e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);

                    Canvas.SetTop(designerItem, Canvas.GetTop(designerItem) + deltaV);
                    designerItem.Height -= deltaV;
                    break;

                case VerticalAlignment.Bottom:
                    if (IsYOutsideBox)
                        break;
                    double deltaV1 = -e.VerticalChange;
                    // Rejects a step that would make Height negative.
                    if (designerItem.Height - deltaV1 < 0)
                        break;

                    designerItem.Height -= deltaV1;
                    break;
            }

            switch (HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    if (IsXOutsideBox)
                        break;
                    // Same as the top edge: Left moves by the change and Width loses it, so the
                    // right edge stays put, and the item cannot shrink below MinWidth.
                    double deltaH = Math.Min(e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);

                    Canvas.SetLeft(designerItem, Canvas.GetLeft(designerItem) + deltaH);
                    designerItem.Width -= deltaH;
                    break;

                case HorizontalAlignment.Right:
                    if (IsXOutsideBox)
                        break;
                    // Dragging right gives a negative change, which grows the width; the cap only
                    // limits shrinking.
                    double deltaH1 = Math.Min(-e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);
                    designerItem.Width -= deltaH1;
                    break;
            }
        }

        // Marking the event handled stops enclosing thumbs or handlers from also acting on the
        // drag.
        e.Handled = true;
    }

    public bool IsXOutsideBox
    {
        get => (bool)GetValue(IsXOutsideBoxProperty);
        private set => SetValue(IsXOutsideBoxProperty, value);
    }

    public bool IsYOutsideBox
    {
        get => (bool)GetValue(IsYOutsideBoxProperty);
        private set => SetValue(IsYOutsideBoxProperty, value);
    }
}
