/*
 * User control that edits the AutostageSetup passed to its constructor and exposes it as Result.
 * Cancel sets Result to null, Submit changes nothing, and CanSubmit always reads true, so the
 * setup can always be submitted.
 */
using GeneralServices;
using CalsaLin;
using Microsoft.VisualBasic;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Interaction logic for EditAutostageSetup.xaml
/// </summary>
public partial class EditAutostageSetup : System.Windows.Controls.UserControl, IDialogControl, IDialogResult<AutostageSetup>
{
    public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(
        nameof(Result),
        typeof(AutostageSetup),
        typeof(EditAutostageSetup),
        new PropertyMetadata());

    public AutostageSetup Result
    {
        get => (AutostageSetup)GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    /// <summary>
    /// The setter ignores its value, so CanSubmit can never become false.
    /// </summary>
    public bool CanSubmit { get => true; set { } }

    public EditAutostageSetup(AutostageSetup setup)
    {
        this.Result = setup;
        InitializeComponent();
    }

    public void Cancel()
    {
        this.Result = null;
    }

    public void Submit()
    {

    }
}
