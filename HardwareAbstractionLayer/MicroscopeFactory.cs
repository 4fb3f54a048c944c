/*
 * Builds ASI_TG1000 microscopes from settings that a caller sets step by step on one shared
 * instance. ResetFromDeviceType loads the type's config and clears the port. The COM and baud
 * setters turn ConnectEnabled on once both are set for an enabled serial type. Connect constructs
 * the device and disposes it if the connection failed; otherwise it gives the device a number and
 * calls SetLoggingClass. Only enabled configs appear in DeviceTypes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CalsaLin
{
    public class MicroscopeFactory : FactoryBase<MicroscopeConfig, IMicroscope>, INotifyPropertyChanged
    {
        private static readonly Lazy<MicroscopeFactory> instance =
            new(() => new MicroscopeFactory());

        public static MicroscopeFactory Instance
        {
            get
            {
                return instance.Value;
            }
        }

        public override IList<MicroscopeConfig> DeviceTypeList { get; set; } = new List<MicroscopeConfig>()
        {
            new(MicroscopeConfig.EnumTypes.ASI_TG1000, enable:true)
        };

        private MicroscopeFactory()
        {
        }

        public override async Task<IMicroscope> Connect(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            IMicroscope microscope;

            // Reads the field behind NewType; -1 or any value outside the enum returns null.
            switch (MicroscopeConfig.GetEnumType(newType))
            {
                case MicroscopeConfig.EnumTypes.ASI_TG1000:
                    microscope = new ASIMicroscopeTG1000(NewCOM, NewBaud);
                    break;
                default: return null;
            }
            // Cleared before the connection check, so after a failed attempt ConnectEnabled stays
            // off until NewCOM or NewBaud is set again.
            ConnectEnabled = false;
            // A device that did not connect is never numbered or given a logging class.
            if (!microscope.IsSuccessfullyConnected) { microscope.Dispose(); return null; }

            // Uses the enum name, not the EnumHelper label that DeviceTypes shows.
            microscope.SetType(MicroscopeConfig.EnumTypes.ASI_TG1000.ToString());
            microscope.DeviceNumber = HardwareAbstraction.Instance.GetNewDeviceNumber();
            SetLoggingClass(microscope);
            return await Task.FromResult(microscope);
        }

        public override bool SetConfigDeviceType(string devType)
        {
            // Accepts "ASI_TG1000" or a numeric string; NewType changes only when parsing
            // succeeds.
            if (Enum.TryParse<MicroscopeConfig.EnumTypes>(devType, out var newType))
            {
                NewType = (int)newType;
                return true;
            }
            else return false;
        }

        public override void ResetFromDeviceType(int devType)
        {
            NewType = devType;
            if (NewType < 0) return;
            // First throws if no config has this type id.
            var config = DeviceTypeList.First(x => x.GetTypeInt() == NewType);
            isEnabled = config.GetEnabled();
            NewNeedsSerial = config.GetSerial();
            NewBaud = config.GetDefaultBaud();
            // Clears the chosen port, so one must be set again for this type.
            NewCOM = null;
        }

        public override IEnumerable<string> GetAcceptableUsbTypes(int deviceType)
        {
            // Matches on the raw int, so 0 maps to the USB to UART adapter name.
            return deviceType switch
            {
                (int)MicroscopeConfig.EnumTypes.ASI_TG1000 => new List<string> { "USB to UART" },
                _ => base.GetAcceptableUsbTypes(deviceType),
            };
        }

        public override bool CanConfigDeviceConnect()
        {
            // -1 throws because no type has been chosen; ASI_TG1000 is ready when NewCOM is an
            // available serial port; other ids give false.
            return NewType switch
            {
                (int)MicroscopeConfig.EnumTypes.ASI_TG1000 => SerialDevice.IsSerialPortAvailable(NewCOM),
                -1 => throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection"),
                _ => false,
            };
        }

        public override IDictionary<int, string> DeviceTypes
        {
            get
            {
                var dict = new Dictionary<int, string>();
                foreach (var config in DeviceTypeList)
                {
                    if (config.GetEnabled())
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
        public override bool NewNeedsSerial { get; set; } = false;

        private string newCOM;
        public override string NewCOM
        {
            get => newCOM;
            set
            {
                newCOM = value;
                // Readiness needs an enabled serial type, a port and a positive baud; if any of
                // these fails, ConnectEnabled stays unchanged rather than becoming false.
                if (isEnabled && NewNeedsSerial && newCOM != null && NewBaud > 0)
                {
                    ConnectEnabled = true;
                }
            }
        }

        private int newBaud = 115200;
        public override int NewBaud
        {
            get => newBaud;
            set
            {
                newBaud = value;
                if (isEnabled && NewNeedsSerial && NewCOM != null && newBaud > 0)
                {
                    ConnectEnabled = true;
                }
            }
        }
    }


}
