namespace CalsaLin;

/// <summary>
/// What an autostaged image stack was taken with: the devices and, per position id, the filter
/// cubes, XY positions and objectives of its steps.
/// </summary>
public record RawImageStackMetadata(int CameraId, int? MicroscopeId, int? LightSourceId,
    List<Cube> Cubes, List<XYPosition> XYPositions, List<ZObjective> ZObjectives);

public record Cube(int PositionId, string CubeType, int CubeTypeId, double Intensity, int ExposureMs, string Text);

public record XYPosition(int PositionId, string Text, double X, double Y);

public record ZObjective(int PositionId, string ObjectiveType, int ObjectiveTypeId, double Z, string Text);
