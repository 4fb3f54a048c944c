using CalsaLin;

namespace UIComponents;

/// <summary>
/// The recipe step types by their RecipeStepTypeId, as ProjectExecution dispatches them (the camera
/// steps take ProjectExecution's RecipeStepTypeEnum ids; the entity class
/// PortalWebServer.Api.Data.Entities.RecipeStepType holds a type's database row).
/// </summary>
public enum RecipeStepType
{
    /// <summary>
    /// Each value is the step type's RecipeStepTypeId as ProjectExecution dispatches it, so
    /// renumbering a member changes which handler its steps reach.
    /// </summary>
    WaitForPressure = 8,
    WaitForTemperatureSensor = 11,
    PressureRamp = 14,
    OpenVentValve = 17,
    PumpFlowAdjust = 20,
    RepeatCurrentPhase = 22,
    PopupAndWaitForOk = 26,
    CloseVentValve = 29,
    VerifyMinimumPumpFlowRate = 32,
    SetPumpParameters = 34,
    StopPump = 37,
    VerifyMaximumPumpFlowRate = 43,
    Wait = 46,
    OpenValve = 47,
    CloseValve = 48,
    TemperatureAdjust = 49,
    SetTemperatureControllerParameter = 50,
    StabilizeTemperature = 51,
    VerifyMinimumTemperature = 52,
    VerifyMaximumTemperature = 53,
    /// <summary>
    /// The camera steps take RecipeStepTypeEnum's values and follow it. C# lets two members share a
    /// value without a warning, so no fixed number here may equal one of them. Some names differ
    /// there, e.g. TriggerImageAcquisition is TriggerTimeLapse.
    /// </summary>
    StartTimeLapse = RecipeStepTypeEnum.StartTimeLapse,
    StopTimeLapse = RecipeStepTypeEnum.StopTimeLapse,
    TakeSnapshot = RecipeStepTypeEnum.TakeSnapshot,
    StartTriggeredTimeLapse = RecipeStepTypeEnum.StartTriggeredTimeLapse,
    TriggerImageAcquisition = RecipeStepTypeEnum.TriggerTimeLapse,
    StopTriggeredTimeLapse = RecipeStepTypeEnum.EndTriggeredTimeLapse,
    StartStagedTimelapse = RecipeStepTypeEnum.StartStagedTimeLapse,
    StopStagedTimelapse = RecipeStepTypeEnum.StopStagedTimeLapse,
    TemperatureRamp = 63,
    SetCameraParameters = RecipeStepTypeEnum.SetCameraParameters,
    WaitForPumpPressure = 68,
    WaitForFlowRate = 69,
    WaitForTemperature = 70,
    StopRecirculatingTemperature = 71,
    IfSyringeIsEmptyGoToNextPhase = 72,
    OpenShutter = 73,
    CloseShutter = 74,
    RequiredVariableInput = 75,
    GoToPhase = 76,
    WaitForImageTimeLapse = RecipeStepTypeEnum.WaitForImagesTimeLapse,
}
