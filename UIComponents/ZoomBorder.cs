using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UIComponents;

/// <summary>
/// A Border that zooms its child with the mouse wheel (about the pointer, never below the fitted
/// size) and pans it by dragging with the left button while zoomed. Every change of the child's
/// scale or translation is reported through TransformChanged; Reset returns to the fitted view.
/// </summary>
public class ZoomBorder : Border
{
    private const double ZoomStep = 0.2;
    private const double MaximumScale = 20;

    private UIElement child;
    private Point origin;
    private Point start;

    public event EventHandler<TransformEventArgs> TransformChanged;

    public override UIElement Child
    {
        get => base.Child;
        set
        {
            if (value != null && value != Child)
                Initialize(value);
            base.Child = value;
        }
    }

    private ScaleTransform Scale => (ScaleTransform)((TransformGroup)child.RenderTransform).Children[0];

    private TranslateTransform Translation => (TranslateTransform)((TransformGroup)child.RenderTransform).Children[1];

    private void Initialize(UIElement element)
    {
        child = element;
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform());
        group.Children.Add(new TranslateTransform());
        child.RenderTransform = group;
        child.RenderTransformOrigin = new Point(0, 0);
        MouseWheel += OnMouseWheel;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseMove += OnMouseMove;
    }

    /// <summary>
    /// Back to scale 1 without translation.
    /// </summary>
    public void Reset()
    {
        if (child == null)
            return;
        Scale.ScaleX = Scale.ScaleY = 1;
        Translation.X = Translation.Y = 0;
        RaiseTransformChanged();
    }

    private void RaiseTransformChanged() => TransformChanged?.Invoke(this, new TransformEventArgs(Scale, Translation));

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var zoom = e.Delta > 0 ? ZoomStep : -ZoomStep;
        var newScale = Math.Min(MaximumScale, Math.Max(1, Scale.ScaleX + zoom));
        if (newScale == Scale.ScaleX)
            return;

        // The image point under the pointer stays under it.
        var relative = e.GetPosition(child);
        var absoluteX = relative.X * Scale.ScaleX + Translation.X;
        var absoluteY = relative.Y * Scale.ScaleY + Translation.Y;
        Scale.ScaleX = Scale.ScaleY = newScale;
        Translation.X = newScale == 1 ? 0 : absoluteX - relative.X * newScale;
        Translation.Y = newScale == 1 ? 0 : absoluteY - relative.Y * newScale;
        RaiseTransformChanged();
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Scale.ScaleX <= 1)
            return;
        start = e.GetPosition(this);
        origin = new Point(Translation.X, Translation.Y);
        Cursor = Cursors.Hand;
        child.CaptureMouse();
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        child.ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!child.IsMouseCaptured)
            return;
        var moved = start - e.GetPosition(this);
        Translation.X = origin.X - moved.X;
        Translation.Y = origin.Y - moved.Y;
        RaiseTransformChanged();
    }
}
