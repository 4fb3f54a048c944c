using CalsaLin;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Finishes the current run: successful or failed (with a run result), and what becomes of its
/// chips. Submitting finishes the run and raises RunComplete.
/// </summary>
public partial class FinishRunDialog
{
    public static readonly DependencyProperty ChipOptionProperty =
        DependencyProperty.Register(nameof(ChipOption), typeof(FinishRunChipOption?), typeof(FinishRunDialog), new PropertyMetadata(null));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(FinishRunDialog), new PropertyMetadata("Finish the current run."));

    /// <summary>
    /// Raised after a run was finished through the dialog.
    /// </summary>
    public static event EventHandler RunComplete;

    public FinishRunDialog()
    {
        InitializeComponent();
        RunResultSelect.ItemsSource = DatabaseContainer.GetRunResultTypeList();
        Selection_Changed(null, null);
    }

    public FinishRunChipOption? ChipOption
    {
        get => (FinishRunChipOption?)GetValue(ChipOptionProperty);
        set => SetValue(ChipOptionProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    private void Failed_Checked(object sender, RoutedEventArgs e)
    {
        ProjectExecution.Instance.RunSuccess = false;
        Selection_Changed(sender, e);
    }

    private void Selection_Changed(object sender, RoutedEventArgs e)
    {
        var pe = ProjectExecution.Instance;
        CanSubmit = pe.CurrentRun != null && ChipOption != null && pe.RunSuccess != null
            && (pe.RunSuccess == true || pe.SelectedRunResultTypeId != null);
    }

    public override void Submit()
    {
        ProjectExecution.Instance.FinishRun(this is not FinishThenResumeRunDialog, ChipOption.Value);
        RunComplete?.Invoke(this, EventArgs.Empty);
    }
}
