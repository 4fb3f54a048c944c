using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Base of the dialog controls written for StandardDialog: CanSubmit is a dependency property, so
/// the dialog's OK button follows it.
/// </summary>
public class DialogControl : UserControl, IDialogControl
{
    public static readonly DependencyProperty CanSubmitProperty =
        DependencyProperty.Register(nameof(CanSubmit), typeof(bool), typeof(DialogControl), new PropertyMetadata(false));

    public bool CanSubmit
    {
        get => (bool)GetValue(CanSubmitProperty);
        set => SetValue(CanSubmitProperty, value);
    }

    public virtual void Submit()
    {
    }

    public virtual void Cancel()
    {
    }
}
