using System.Windows;

namespace UIComponents;

/// <summary>
/// An invisible element that keeps a value under a name in a window's XAML, so code can find it
/// with FindName (UIHelper reads a control's default size and position from holders named
/// "&lt;control&gt;_def_Width", "_def_Height", "_def_LeftCoord" and "_def_TopCoord").
/// </summary>
public class ControlHolder : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ControlHolder), new PropertyMetadata(double.NaN));

    public ControlHolder()
    {
        Visibility = Visibility.Collapsed;
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
