using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;

/// <summary>
/// Members the other parts of ProjectExecution call and no part declared.
/// </summary>
public partial class ProjectExecution
{
    /// <summary>
    /// Frame number under which each staged position (XY, cube and objective keys) was last
    /// acquired in the running autostage series; cleared when the series stops.
    /// </summary>
    private readonly Dictionary<string, int> AcquiredStructureKeys = new();

    /// <summary>
    /// The benches of the local database, which the bench picker of the Advanced tab lists.
    /// </summary>
    public List<Bench> Benches => DB.SelectBenchList;

    /// <summary>
    /// The bench counts as online while the database answers in time, so the one-second sync
    /// leaves the bench alone after a call ran out of time until a later call succeeds.
    /// </summary>
    private void RefreshLogConnectionStatus()
    {
        if (CurrentBench != null)
            CurrentBench.Online = !TaskHandlingLib.ApiTimedOut;
    }

    /// <summary>
    /// Takes the autostage series' image of the selected staging step. While the series runs the
    /// step's setter leaves the hardware alone, so the microscope is moved to the step and the
    /// light set to its intensity here; once the microscope has settled, one frame goes to the
    /// series' image stack and to the step's thumbnail. False, which ends the series, when the
    /// microscope cannot reach the step or no frame could be taken.
    /// </summary>
    private async Task<bool> ImageAcquisition()
    {
        var step = SelectedStagingStep;
        var microscope = HAL.ConnectedMicroscopes.FirstOrDefault();
        if (step == null || microscope == null || !microscope.MoveComponents(step))
        {
            ErrorLogger.Error("Autostage: the microscope could not move to the staging step", category: LogCategories.MICROSCOPE);
            return false;
        }

        HAL.ConnectedLightSources.FirstOrDefault()?.SetIntensity((int)step.CubeLightValue.Item2);
        while (microscope.IsAnythingBusy())
            await Task.Delay(50);

        if (!await TriggerImageAcquisition())
            return false;

        AcquiredStructureKeys[$"{step.XYLocationKey}|{step.CubeLightKey}|{step.ZObjectiveKey}"] = runningCamera.CurrentFrame - 1;
        step.LastImage = LoggingControl.LastSavedImage;
        return true;
    }
}
