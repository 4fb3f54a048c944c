/*
 * Turns pending choices into a started camera. CameraConfig names each supported camera type, and
 * the singleton CameraFactory holds the pending type, serial number, nickname and grid position. A
 * type is set with SetConfigDeviceType or ResetFromDeviceType, then NewSerialNumber, whose setter
 * keeps ConnectEnabled in step. Connect opens the camera on the thread pool, applies and clears
 * the pending values, then starts it.
 */
using System.ComponentModel;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public class CameraConfig : DeviceConfigBase
    {
        public enum EnumTypes
        {
            Retiga
        }

        private readonly EnumTypes Type;

        public CameraConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;
        }

        /// <summary>
        /// Retiga is the enum's first member, so its value is 0: GetEnumType(0) gives Retiga, and
        /// GetTypeInt returns 0 for it.
        /// </summary>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;
        public override int GetTypeInt() => (int)Type;
        public override string GetLabel() => EnumHelper.Description(Type);
    }

    /// <summary>
    /// Singleton factory of cameras, opened by serial number; Connect starts the camera's live
    /// frames.
    /// </summary>
    public class CameraFactory : FactoryBase<CameraConfig, ICamera>
    {
        private static readonly Lazy<CameraFactory> instance = new(() => new CameraFactory());
        private List<string> cameraList = new();
        private string newSerialNumber;

        private CameraFactory()
        {
        }

        public static CameraFactory Instance => instance.Value;

        public override IList<CameraConfig> DeviceTypeList { get; set; } = new List<CameraConfig>
        {
            new(CameraConfig.EnumTypes.Retiga, true)
        };

        /// <summary>
        /// Rebuilt on every read from the enabled configs only, keyed by type number; two enabled
        /// configs of one type would make ToDictionary throw.
        /// </summary>
        public override IDictionary<int, string> DeviceTypes =>
            DeviceTypeList.Where(c => c.GetEnabled()).ToDictionary(c => c.GetTypeInt(), c => c.GetLabel());

        /// <summary>Whether a camera is connected that can be disconnected.</summary>
        public bool DisconnectEnabled { get; set; }

        /// <summary>The cameras found by the last RefreshCameraList.</summary>
        public override List<string> SerialNumberList => cameraList;

        public override string NewSerialNumber
        {
            get => newSerialNumber;
            set
            {
                newSerialNumber = value;
                // Connect is offered only with both a type (NewType 0 or more) and a serial
                // number; setting a null serial turns it off again.
                ConnectEnabled = NewType >= 0 && newSerialNumber != null;
            }
        }

        /// <summary>
        /// Swaps in a new list rather than refilling the old one, so a list taken from
        /// SerialNumberList earlier keeps the cameras it had.
        /// </summary>
        public void RefreshCameraList() => cameraList = RetigaCamera.AvailableCameras;

        public override void RefreshSerialNumbers() => RefreshCameraList();

        public override bool SetConfigDeviceType(string devType)
        {
            // Takes the enum name, so "Retiga" gives NewType 0; when parsing fails NewType is left
            // unchanged.
            if (!Enum.TryParse(devType, out CameraConfig.EnumTypes type)) return false;
            NewType = (int)type;
            return true;
        }

        public override void ResetFromDeviceType(int devType)
        {
            NewType = devType;
            ConnectEnabled = false;
            if (NewType < 0) return;
            NewHasSerialNumber = true;
            // Writes the field, not the property, so ConnectEnabled stays false until a serial
            // number is set.
            newSerialNumber = null;
        }

        /// <summary>
        /// NewType -1 means no type is chosen yet and throws; any value other than Retiga's 0 gives
        /// false.
        /// </summary>
        public override bool CanConfigDeviceConnect() => NewType switch
        {
            -1 => throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection"),
            (int)CameraConfig.EnumTypes.Retiga => RetigaCamera.AvailableCameras.Contains(NewSerialNumber),
            _ => false
        };

        /// <summary>
        /// Opens the camera of NewSerialNumber (or of the saved device) and starts its live
        /// frames; null when it cannot be opened.
        /// </summary>
        public override async Task<ICamera> Connect(Device device = null)
        {
            // A pending serial number wins over the saved device's.
            var serialNumber = NewSerialNumber ?? device?.SerialNumber;
            if (serialNumber == null)
            {
                ErrorLogger.Warning("No camera serial number chosen!", null, "CAMERA");
                return null;
            }

            var camera = new RetigaCamera();
            try
            {
                // An exception from the open surfaces at this await and is handled below.
                await Task.Run(() => camera.Connect(serialNumber));
            }
            catch (Exception e)
            {
                ErrorLogger.Error($"Camera {serialNumber} could not be opened", e, "CAMERA");
                camera.Dispose();
                return null;
            }

            camera.ImagePollTime = HardwareAbstraction.Instance.CameraPollTimeMs;
            if (NewNickname != null) camera.Nickname = NewNickname;
            camera.SetType(CameraConfig.EnumTypes.Retiga.ToString());
            camera.GridPosition = NewGridPosition;
            camera.DeviceNumber = HardwareAbstraction.Instance.GetNewDeviceNumber();
            // Clearing the pending values means the next connect needs fresh choices; setting
            // NewSerialNumber to null already turns ConnectEnabled off.
            NewNickname = null;
            NewSerialNumber = null;
            ConnectEnabled = false;
            // Logging is set up, and awaited, before Start is called.
            await SetLoggingClass(camera);
            camera.Start();
            return camera;
        }
    }
}
