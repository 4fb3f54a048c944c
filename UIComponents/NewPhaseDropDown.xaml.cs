using CalsaLin;
using System.Windows.Controls;

namespace UIComponents;

/// <summary>
/// Chooses the phase type of a new phase (ProjectExecution.SelectedPhaseTypeId); the caller starts
/// the phase.
/// </summary>
public partial class NewPhaseDropDown
{
    public NewPhaseDropDown()
    {
        ProjectExecution.Instance.UpdateFilteredPhaseTypeList(ProjectExecution.Instance.CurrentRun?.TestId);
        InitializeComponent();
        CanSubmit = ProjectExecution.Instance.SelectedPhaseTypeId != null;
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        => CanSubmit = ProjectExecution.Instance.SelectedPhaseTypeId != null;
}
