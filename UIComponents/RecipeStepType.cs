namespace UIComponents;

/// <summary>
/// The recipe step types by their RecipeStepTypeId, as ProjectExecution dispatches them (the
/// entity class PortalWebServer.Api.Data.Entities.RecipeStepType holds a type's database row).
/// </summary>
public enum RecipeStepType
{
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
    StartTimeLapse = 54,
    StopTimeLapse = 55,
    TakeSnapshot = 56,
    StartTriggeredTimeLapse = 57,
    TriggerImageAcquisition = 58,
    StopTriggeredTimeLapse = 59,
    StartStagedTimelapse = 61,
    StopStagedTimelapse = 62,
    TemperatureRamp = 63,
    SetCameraParameters = 64,
    WaitForPumpPressure = 68,
    WaitForFlowRate = 69,
    WaitForTemperature = 70,
    StopRecirculatingTemperature = 71,
    IfSyringeIsEmptyGoToNextPhase = 72,
    OpenShutter = 73,
    CloseShutter = 74,
    RequiredVariableInput = 75,
    GoToPhase = 76,
    WaitForImageTimeLapse = 77,
}
