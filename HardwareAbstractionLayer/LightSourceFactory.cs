/*
 * Builds light source devices from settings that a caller sets step by step on one shared
 * instance. ResetFromDeviceType loads the chosen type's config. The COM, baud and serial number
 * setters turn ConnectEnabled on once their inputs are complete. Connect creates the ZeissXcite,
 * gives it a device number, calls SetLoggingClass and clears ConnectEnabled.
 * CanConfigDeviceConnect, DeviceTypes and GetAcceptableUsbTypes support choosing a type and a
 * port.
 */
using GeneralServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CalsaLin
{
    public class LightSourceFactory : FactoryBase<LightSourceConfig, ILightSource>
    {
        /// <summary>
        /// Lazy builds the single factory the first time Instance is used.
        /// </summary>
        private static readonly Lazy<LightSourceFactory> instance =
            new(() => new LightSourceFactory());

        public static LightSourceFactory Instance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// DeviceTypes lists every entry here, whether it is enabled or not.
        /// </summary>
        public override IList<LightSourceConfig> DeviceTypeList { get; set; }
            = new List<LightSourceConfig> { new(LightSourceConfig.EnumTypes.XCite, true) };

        public override void ResetFromDeviceType(int devType)
        {
            NewType = devType;
            // A negative type such as -1, the unset value, stops here and keeps the earlier
            // settings; a type with no config makes First throw.
            if (NewType < 0) return;
            var config = DeviceTypeList.First(x => x.GetTypeInt() == NewType);
            // isEnabled gates every ConnectEnabled path below. NewCOM is kept, so if a port is
            // already set, the NewBaud assignment can turn ConnectEnabled on at once.
            isEnabled = config.GetEnabled();
            NewNeedsSerial = config.GetSerial();
            NewHasSerialNumber = config.GetSerialNumber();
            NewBaud = config.GetDefaultBaud();
            newSerialNumber = null;
        }

        public override bool CanConfigDeviceConnect()
        {
            // -1 throws because no type has been chosen; XCite is ready only when NewCOM is an
            // available serial port; any other value gives false.
            return NewType switch
            {
                (int)LightSourceConfig.EnumTypes.XCite => SerialDevice.IsSerialPortAvailable(NewCOM),
                -1 => throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection"),
                _ => false,
            };
        }

        public override async Task<ILightSource> Connect(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            ILightSource lightSource;
            try
            {
                switch (LightSourceConfig.GetEnumType(NewType))
                {
                    case LightSourceConfig.EnumTypes.XCite:
                        // If the constructor throws, for example on a bad port or baud, the catch
                        // logs the error and returns null.
                        lightSource = new ZeissXcite(NewCOM, NewBaud);
                        break;
                    // Values outside the enum, such as -1, return null without logging.
                    default: return null;
                }
            }
            catch (Exception e)
            {
                ErrorLogger.Error("ZeissXcite: Failed to properly connect Light Source. Check COM and BAUD are correct. May need a power cycle.", e, "LIGHT", true);
                return null;
            }
            // Clears the serial number and the readiness flag, so a setter must turn
            // ConnectEnabled on again before the next device; COM and baud are kept.
            NewSerialNumber = null;
            ConnectEnabled = false;
            lightSource.SetType(EnumHelper.Description(LightSourceConfig.GetEnumType(NewType)));
            lightSource.DeviceNumber = HardwareAbstraction.Instance.GetNewDeviceNumber();
            SetLoggingClass(lightSource);
            return await Task.FromResult(lightSource);
        }

        public override bool SetConfigDeviceType(string devType)
        {
            // Matches enum names such as "XCite", which sets NewType to 0; Enum.TryParse also
            // accepts numeric strings, including ones outside the enum.
            if (Enum.TryParse<LightSourceConfig.EnumTypes>(devType, out var newType))
            {
                NewType = (int)newType;
                return true;
            }
            else return false;
        }

        public override IEnumerable<string> GetAcceptableUsbTypes(int deviceType)
        {
            return LightSourceConfig.GetEnumType(deviceType) switch
            {
                LightSourceConfig.EnumTypes.XCite => new List<string> { "X-Cite" },
                _ => base.GetAcceptableUsbTypes(deviceType),
            };
        }

        public override IDictionary<int, string> DeviceTypes
        {
            get
            {
                var dict = new Dictionary<int, string>();
                foreach (var config in DeviceTypeList)
                {
                    dict.Add(config.GetTypeInt(), config.GetLabel());
                }
                return dict;
            }
        }

        private int newType = -1;
        public override int NewType
        {
            get => newType;
            protected set
            {
                // Changing the type withdraws readiness; setting the same value keeps it.
                if (newType != value) ConnectEnabled = false;
                newType = value;
            }
        }

        private bool isEnabled = false;

        private bool newNeedsSerial;

        public override bool NewNeedsSerial
        {
            get => newNeedsSerial;
            set
            {
                newNeedsSerial = value;
            }
        }

        private bool newHasSerialNumber;

        public override bool NewHasSerialNumber
        {
            get => newHasSerialNumber;
            set
            {
                if (newHasSerialNumber == value) return;
                newHasSerialNumber = value;
            }
        }

        public override List<string> SerialNumberList
        {
            get
            {
                // Every type yields a new empty list.
                return NewType switch
                {
                    _ => new(),
                };
            }
        }

        private int newBaud = 19200;
        public override int NewBaud
        {
            get => newBaud;
            set
            {
                newBaud = value;
                // Ready once the type is enabled and uses serial, a COM port is set and the baud
                // is positive; if any of these fails, ConnectEnabled is left as it was.
                if (isEnabled && newNeedsSerial && newCOM != null && newBaud > 0)
                {
                    ConnectEnabled = true;
                }
            }
        }

        private string newCOM;

        public override string NewCOM
        {
            get => newCOM;
            set
            {
                newCOM = value;
                // Same rule as NewBaud, so either setter can be the final step.
                if (isEnabled && newNeedsSerial && newCOM != null && newBaud > 0)
                {
                    ConnectEnabled = true;
                }
            }
        }

        private string newSerialNumber;
        public override string NewSerialNumber
        {
            get => newSerialNumber;
            set
            {
                newSerialNumber = value;
                // Uses the serial number flag instead; the XCite config needs no serial number.
                if (isEnabled && newHasSerialNumber && newSerialNumber != null)
                {
                    ConnectEnabled = true;
                }
            }
        }

        private bool connectEnabled;
        public override bool ConnectEnabled
        {
            get => connectEnabled;
            set
            {
                connectEnabled = value;
            }
        }
    }
}
