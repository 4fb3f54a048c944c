namespace GeneralServices;

/// <summary>
/// The "AdvancedSettings" section of the device configuration file.
/// </summary>
public class AdvancedSettings
{
    /// <summary>
    /// Time between camera acquisitions in milliseconds, replacing the default cadence.
    /// </summary>
    public int CameraTimeIntervalOverrideMs { get; set; }
}
