namespace UIComponents;

/// <summary>
/// A control shown inside a StandardDialog: the dialog enables its OK button while CanSubmit is
/// true, calls Submit when OK is pressed and Cancel when the dialog is cancelled or closed.
/// </summary>
public interface IDialogControl
{
    bool CanSubmit { get; set; }

    void Submit();

    void Cancel();
}

/// <summary>
/// A dialog control that hands a value back to whoever opened the dialog.
/// </summary>
public interface IDialogResult<T>
{
    T Result { get; }
}
