namespace UIComponents;

/// <summary>
/// Which way a stage-overlay button moves the microscope: the XY stage left, right, up, down or to
/// its origin (Home), the Z stage in (down) or out (up).
/// </summary>
public enum StageDirection
{
    Left,
    Right,
    Up,
    Down,
    Home,
    ZoomIn,
    ZoomOut,
}

/// <summary>
/// How far one stage-overlay step moves: Short, Medium or Long (StageControlOverlayViewModel gives
/// the distances).
/// </summary>
public enum StageStepDistance
{
    Short,
    Medium,
    Long,
}
