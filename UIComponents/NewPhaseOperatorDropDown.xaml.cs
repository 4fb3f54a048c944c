using CalsaLin;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Chooses the operator of the current phase (ProjectExecution.SelectedEmployeeId); the caller
/// makes the change. Submitting needs an operator other than the current one.
/// </summary>
public partial class NewPhaseOperatorDropDown
{
    public NewPhaseOperatorDropDown()
    {
        InitializeComponent();
        OperatorSelect.ItemsSource = DatabaseContainer.GetEmployeeList();
        Selection_Changed(null, null);
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        var pe = ProjectExecution.Instance;
        CanSubmit = pe.SelectedEmployeeId != null && pe.SelectedEmployeeId != pe.CurrentEmployee?.EmployeeId;
    }
}
