namespace CalsaLin;

// Ids of the recipe step types (RecipeStepType.RecipeStepTypeId), device types
// (DeviceType.DeviceTypeId) and step properties (Property.PropertyId) of the stored recipe data.
// The step executors switch on these ids, and on the same numbers written out (8 WaitForPressure,
// ...), so each name below carries the id of the step that its executor runs.

/// <summary>
/// The camera steps' type ids. A light source step listed under the camera carries the id of the
/// light source step it runs.
/// </summary>
public enum RecipeStepTypeEnum
{
    StartTimeLapse = 54,
    StopTimeLapse = 55,
    TakeSnapshot = 56,
    StartTriggeredTimeLapse = 57,
    TriggerTimeLapse = 58,
    EndTriggeredTimeLapse = 59,
    SetCameraParameters = 61,
    StartStagedTimeLapse = 62,
    StopStagedTimeLapse = 64,
    WaitForImagesTimeLapse = 65,
    LightSourceOn = 73,
    LightSourceOff = 74,
    SetLightSourceIntensity = 85,
}

/// <summary>
/// The step type ids checked before a recipe starts.
/// </summary>
public enum RecipeStepTypesEnumeration
{
    SetMicroscopeParameter = 60,
    AutostagedTimeLapse = RecipeStepTypeEnum.StartStagedTimeLapse,
    LightShutterOpen = 73,
    LightShutterClose = 74,
}

/// <summary>
/// Step type ids of the camera window flags and the density/viscosity steps.
/// </summary>
public enum StepTypes
{
    TIMELAPSEINFINITE = RecipeStepTypeEnum.StartTimeLapse,
    CAPTURE = RecipeStepTypeEnum.TakeSnapshot,
    AUTOSTAGE = RecipeStepTypeEnum.StartStagedTimeLapse,
    WAITFORTEMPERATURE = 88,
    WAITFORPOINTS = 89,
    STARTSTREAMING = 90,
    STOPSTREAMING = 91,
}

/// <summary>
/// Property ids of step values.
/// </summary>
public enum RecipeStepPropertyEnumeration
{
    CubeType = StepParameters.cubeTypePropertyId,
}

/// <summary>
/// Device type ids a recipe step is dispatched on (the step's device's DeviceTypeId); NULL for a
/// step without a device. Pumps are 4 and valves 6, as the device lists of the recipe setup read
/// them; the local database holds its device types under these ids (interfaceContext), so a
/// connected device takes the id of its kind.
/// </summary>
public enum DeviceTypes
{
    NULL = 0,
    STRAINCONTROLLER = 2,
    MANIFOLDWITHSTRAIN = 3,
    FLUIGENT = 4,
    TEMPERATURESENSOR = 5,
    VALVE = 6,
    LIGHTSOURCE = 7,
    SYRINGEPUMP = 8,
    DENSITYVISCOSITYSENSOR = 9,
    MICROSCOPE = 10,
    TEMPERATURECONTROLLERTC720 = 11,
    CAMERA = 12,
}
