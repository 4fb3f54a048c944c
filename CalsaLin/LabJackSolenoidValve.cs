/*
 * Solenoid valve switched through one LabJack relay pin. Construction registers the valve with the
 * host through the base class and reserves the pin. Open and Close write that pin through the
 * host's digital on/off calls, inverting the level when IsReverseActing is set, and then update
 * Status for bindings. The two commands wrap Open and Close for UI use.
 */
using System.Threading.Tasks;
using GeneralServices;
using Newtonsoft.Json;


namespace CalsaLin
{
    public class LabJackSolenoidValve : LabJackDigitalSubDeviceBase, IClosableValve
    {
        #region Constructor
        public LabJackSolenoidValve(string labJackSerial, RelayOut address) : base(labJackSerial, address)
        {
            SubDeviceIdentifier = address.ToString();

            // SetupDigitalPort throws for pins outside RLY0 to RLY11 and otherwise records the pin
            // as used, so it drops out of RelayOutPinListAvailable.
            LabJackHost.SetupDigitalPort(address);
        }
        #endregion
 
        #region Properties
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Valve;

        public override string Type { get; protected set; }

        public override string DisplayUnits => "";

        private string status = "Uninitialized";

        private bool isEnabled = true;
        public bool IsEnabled { get => isEnabled; set => SetAndNotify(ref isEnabled, value); }

        private bool isOperating;
        public bool IsOperating { get => isOperating; set => SetAndNotify(ref isOperating, value); }

        private string isAbort = "hidden";
        public string IsAbort { get => isAbort; set => SetAndNotify(ref isAbort, value); }

        #endregion

        #region Methods

        public void Open()
        {
            // With IsReverseActing true, the levels are inverted: Open drives the pin OFF and
            // Close drives it ON.
            if (IsReverseActing)
            {
                LabJackHost.SetDigitalOFF((int)PinAddress);
            }
            else
            {
                LabJackHost.SetDigitalON((int)PinAddress);
            }
            // SetDigitalON and SetDigitalOFF catch and log LabJackUDException themselves, so
            // Status is updated whether or not the write reached the hardware.
            Status = "Open";
        }

        public void Close()
        {
            if (IsReverseActing)
            {
                LabJackHost.SetDigitalON((int)PinAddress);
            }
            else
            {
                LabJackHost.SetDigitalOFF((int)PinAddress);
            }
            Status = "Closed";
        }

        /// <summary>
        /// Initializes the LabJack Solenoid Valve
        /// </summary>
        public Task InitializeValve()
        {
            // No hardware setup is done here beyond the constructor's pin reservation, so the
            // returned task is already complete.
            return Task.CompletedTask;
        }

        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                SetAndNotify(ref status, value);
            }
        }

        /// <summary>
        /// Closes the valve
        /// </summary>
        [Loggable(Message = "LabJackSolenoidValve : Close Valve", Severity = LoggingSeverity.Extended)]
        public RelayCommand CloseCommand => new RelayCommand(param => Close());

        /// <summary>
        /// Opens the valve
        /// </summary>
        [Loggable(Message = "LabJackSolenoidValve : Open Valve", Severity = LoggingSeverity.Extended)]
        public RelayCommand OpenCommand => new RelayCommand(param => Open());
        #endregion
    }
}
