using CalsaLin;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Chooses the test, run type, first phase type and operator of a new run (ProjectExecution's
/// Selected* values); the caller starts the run.
/// </summary>
public partial class NewRunDropDown
{
    public NewRunDropDown()
    {
        InitializeComponent();
        TestSelect.ItemsSource = DatabaseContainer.GetTestList();
        RunTypeSelect.ItemsSource = DatabaseContainer.GetRunTypeList();
        OperatorSelect.ItemsSource = DatabaseContainer.GetEmployeeList();
        Selection_Changed(null, null);
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        var pe = ProjectExecution.Instance;
        CanSubmit = pe.SelectedTestId != null && pe.SelectedRunTypeId != null && pe.SelectedPhaseTypeId != null && pe.SelectedEmployeeId != null;
    }
}
