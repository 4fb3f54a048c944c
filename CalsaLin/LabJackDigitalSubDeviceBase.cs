/*
 * Shared base for devices driven by one relay output of a LabJack host. The constructor looks up
 * an already connected host by serial number and stores the pin, then registers the device in the
 * host's AttachedDevices and subscribes to its PropertyChanged. Nickname, Name and the log title
 * are built from Type, the host serial and the pin, and SetType rebuilds them.
 */
using System;
using GeneralServices;
using LabJack.LabJackUD;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalsaLin;

[ConfigurableDevice(DeviceConnectType.Host)]
public abstract class LabJackDigitalSubDeviceBase : DeviceBase, ILabJackDigitalSubDevice
{
    #region Fields

    protected LabJackHost LabJackHost;

    #endregion
    
    #region Properties
    public IHostDevice Host => LabJackHost;

    #endregion

    #region Constructor
    public LabJackDigitalSubDeviceBase(string labJackSerial, RelayOut address) : base()
    {
        // Connect to the host LabJack
        int labJackPosition = LabJackConnector.ConnectedLabJacks.FindIndex(x => x.SerialNumber == labJackSerial);
        // The host must already be in ConnectedLabJacks, which LabJackConnector.RefreshLabJacks
        // fills; an unknown serial stops construction before anything is registered.
        if (labJackPosition < 0)
        {
            throw new Exception("LabJack not found");
        }
        LabJackHost = LabJackConnector.ConnectedLabJacks[labJackPosition];
        // PinAddress is set before Initialize because InitNickname and the debug message both read
        // it.
        PinAddress = address;

        Initialize();

        SerialNumber = LabJackHost.SerialNumber;
    }

    #endregion
    private void Initialize()
    {
        InitNickname();
        BrandName = "LabJack";
        AuditLogger.Debug("Connected DJLabJack on " + PinAddress.Description() + " on SN: " + LabJackHost.SerialNumber);

        LabJackHost.PropertyChanged += LabJackUpdated;
        // Registering here lets the host's RemoveSubDevice later drop this device and free its pin
        // from UsedRelayPorts.
        LabJackHost.AttachedDevices.Add(this);
    }




    #region Methods
    internal void InitNickname()
    {
        // Example: Type "Valve", serial "123" and pin RLY2 give "Valve SN:123, R:RLY2"; a null
        // Type adds an empty string.
        Nickname = Type + " SN:" + LabJackHost.SerialNumber + ", R:" + PinAddress.ToString();
        Name = Nickname;
    }


    /// <summary>
    /// Changes to this LabJack
    /// </summary>
    /// <param name="Sender"></param>
    /// <param name="args"></param>
    private void LabJackUpdated(object Sender, System.ComponentModel.PropertyChangedEventArgs args)
    {      
    }

    public override string Type { get; protected set; }

    public override void SetType(string type)
    {
        base.SetType(type);
        // Nickname and Name are built from Type, so they are rebuilt once the type changes.
        InitNickname();
    }

    public override string GetLogTitle()
    {
        return LogTitle();
    }

    internal string LogTitle()
    {
        return HALib.MakeValidFileName("LabJackPelvaTia-RO" + PinAddress.ToString() + "-" + Nickname);
    }

    [ConfigurableProperty]
    public bool IsReverseActing { get { return _isReverseActing; } set { SetAndNotify(ref _isReverseActing, value); } }

    [ConfigurableProperty]
    public RelayOut PinAddress { get { return _pinAddress; } set { SetAndNotify(ref _pinAddress, value); } }

    private bool _isReverseActing;
    private RelayOut _pinAddress;

    /// <summary>
    /// Is the valve open
    /// </summary>
    public bool IsOpen
    {
        get { return _isOpen; }
        set { SetAndNotify(ref _isOpen, value); }
    }
    private bool _isOpen = false;
    string IHostedDevice.SubDeviceIdentifier
    {
        get => base.SubDeviceIdentifier;
        set => base.SubDeviceIdentifier = value;
    }

    #endregion
}
