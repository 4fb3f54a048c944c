using System.Linq;
using System.Threading.Tasks;
using CalsaLin;
using GeneralServices;

namespace Autobench;

/// <summary>
/// View model of the camera window.
/// </summary>
public class CameraWindowViewModel : NotifiableBase
{
    [Loggable(Message = "CameraWindowViewModel : Disconnect unresponsive Camera", Severity = LoggingSeverity.Critical)]
    public RelayCommand DisconnectCameraCommand { get; set; }

    protected override void CreateCommands()
    {
        base.CreateCommands();
        DisconnectCameraCommand = new RelayCommand(async _ => await DisconnectCamera(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(DisconnectCameraCommand));
    }

    /// <summary>
    /// The displayed camera (the first) stopped sending frames without its driver reporting a loss:
    /// it stops being logged and is released and taken out of the connected devices, as after a
    /// forced disconnect.
    /// </summary>
    private static async Task DisconnectCamera()
    {
        var camera = HardwareAbstraction.Instance.ConnectedCameras.FirstOrDefault();
        if (camera == null) return;
        LoggingControl.RemoveDevice(camera);
        await HardwareAbstraction.Instance.TryRemoveDevice(camera);
    }
}
