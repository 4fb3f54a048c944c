/*
 * Keeps the "New..." settings a UI edits for a pump that is about to be connected, decides whether
 * connecting is allowed, and builds the matching pump driver. The factory is one shared instance.
 * ResetFromDeviceType loads the defaults for the chosen type. Every setter for port, baud, letter,
 * name and unit number calls SetConnectStatus, so ConnectEnabled follows the current choices.
 * Connect reads those values, opens the driver and attaches a syringe, taken from the stored
 * device properties or from a default for the pump type. It then clears the port, letter and
 * nickname for the next pump. PumpManagedEventCollection sends each pump property change to the
 * pump log.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using GeneralServices;
using HardwareAbstractionLayer;
using HardwareInterfaces;
using HardwareInterfaces.HAL.Pumps;
using LoggingClass;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;

public class PumpFactory : FactoryBase<PumpConfig, IPump>, INotifyPropertyChanged
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the private constructor at most once, even when the
    /// first reads of Instance come from several threads.
    /// </summary>
    private static readonly Lazy<PumpFactory> instance = new(() => new PumpFactory());

    public static PumpFactory Instance => instance.Value;

    /// <summary>
    ///     Lock to prevent multiple neMESYS pumps from being constructed at once
    /// </summary>  
    private static readonly object neMESYS_Construction_Lock = new();

    /// <summary>
    /// HarvardDouble is built without the enable argument, so its enabled state is PumpConfig's
    /// default. DeviceTypes lists only enabled entries, while ResetFromDeviceType and
    /// SetConnectStatus search the whole list.
    /// </summary>
    public override IList<PumpConfig> DeviceTypeList { get; set; } = new List<PumpConfig>
    {
        new(PumpConfig.EnumTypes.Cetoni, true),
        new(PumpConfig.EnumTypes.HarvardDouble),
        new(PumpConfig.EnumTypes.HarvardSingle, true),
        new(PumpConfig.EnumTypes.Chemyx, true),
        new(PumpConfig.EnumTypes.ISCO, true)
    };

    /// <summary>
    /// Set by the NewCOM setter whenever a non-null port is assigned, and cleared at the end of a
    /// successful Connect.
    /// </summary>
    public bool COMSelectedFlag { get; set; } = false;
    public bool ISCOSelectedFlag { get; set; } = false;
    public override bool NewNeedsSerial { get; set; } = false;
    public override bool NewHasName { get; set; } = false;


    #region Construction

    private PumpFactory()
    {
    }

    public override IDictionary <int, string> DeviceTypes
    {
        get
        {
            // A new dictionary is built on every read. Add throws if two entries share the same
            // type number.
            Dictionary<int, string> dict = new Dictionary <int, string>();

            foreach (var pumpConfig in DeviceTypeList)
            {
                if (pumpConfig.GetEnabled()) dict.Add(pumpConfig.GetTypeInt(), pumpConfig.GetLabel());
            }

            return dict;
        }
    }

    /// <summary>
    /// Only parses the enum member name, for example "Chemyx", and stores its number. It does not
    /// call ResetFromDeviceType, so the baud, letter and flags stay as they were. Enum.TryParse
    /// also accepts a numeric string, even one that no member defines.
    /// </summary>
    public override bool SetConfigDeviceType(string devType)
    {
        if (Enum.TryParse(devType, out PumpConfig.EnumTypes pumpType))
        {
            NewType = (int)pumpType;
            return true;
        }

        return false;
    }

    public override void ResetFromDeviceType(int devType)
    {
        NewType = devType;
        // A negative value such as -1 means no type is selected. The value is stored and nothing
        // else changes.
        if (NewType < 0) return;
        // First throws InvalidOperationException if the number is not in DeviceTypeList.
        var config = DeviceTypeList.First(x => x.GetTypeInt() == NewType);
        AuditLogger.Info($"New Pump Type: {config.GetLabel()}", "GENERAL");

        NewNeedsSerial = config.GetSerial();
        // Harvard dual and ISCO pumps are told apart by a letter on a shared port, so only those
        // types show a letter picker.
        HasLetters = config.IsHarvardDual() || config.IsISCO();
        NewLetter = null;
        NewHasName = config.HasSerialNumber();

        //Update any static list in the Factory
        if (NewHasName)
            NotifiableBase.NotifyStaticPropertyChanged(nameof(AvailableCetonis));
        // Tells bound views to read the letter list again, because AvailableLetters depends on
        // NewType.
        if (HasLetters) NotifiableBase.NotifyStaticPropertyChanged(nameof(AvailableLetters));

        ISCOSelectedFlag = config.IsISCO();
        // ISCO pumps are also addressed by their unit number.
        NewHasUnit = config.IsISCO();

        //set the defaultBaudrate according to the pump type
        NewBaud = config.GetDefaultBaud();
        
        // ISCO gets letter "A" preset, which already meets SetConnectStatus's letter rule. A
        // Harvard dual keeps a null letter until the user picks one.
        if (config.IsISCO())
        {
            NewLetter = "A";
        }

        // Recomputes ConnectEnabled only after all type defaults are in place.
        SetConnectStatus();
    }

    public override IEnumerable<string> GetAcceptableUsbTypes(int deviceType)
    {
        // Names of the USB devices accepted for each serial pump type. Cetoni and any other value
        // fall back to the base class.
        switch ((PumpConfig.EnumTypes)deviceType)
        {
            case PumpConfig.EnumTypes.HarvardDouble:
            case PumpConfig.EnumTypes.HarvardSingle:
                return new List<string> { "Harvard" };
            case PumpConfig.EnumTypes.Chemyx:
                return new List<string> { "USB UART", "FT232R", "USB-SERIAL" };
            case PumpConfig.EnumTypes.ISCO:
                return new List<string> { "TUSB3410" };
            default:
                return base.GetAcceptableUsbTypes(deviceType);
        }
    }
    

#endregion

    #region Private Members

    /// <summary>
    /// Holds a (COM port, letter) pair for each Harvard dual connected by this factory, so
    /// AvailableHarvardLetters can leave out letters already used on the selected port.
    /// </summary>
    private readonly List <Tuple<string, string>> comPortandPumpNumber = new();

    /// <summary>
    /// Starts from PumpConfig.GetLetterList('D') and can be replaced through the
    /// AvailableISCOLetters setter.
    /// </summary>
    private List <string> availableISCOLetters = PumpConfig.GetLetterList('D');


    #endregion

    #region Public Members

    /// <summary>
    /// Check if the "Connect" button should be enabled based on the provided settings.
    /// </summary>
    public override bool CanConfigDeviceConnect()
    {
        // -1 (no type) throws. Cetoni needs NewName to be among the pumps detected right now.
        // Every serial type needs NewCOM to be available. Any other number gives false.
        switch (NewType)
        {
            case -1:
                throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection");
            case (int)PumpConfig.EnumTypes.Cetoni:
                return (AvailableCetonis.Contains(NewName));
            case (int)PumpConfig.EnumTypes.HarvardDouble:
            case (int)PumpConfig.EnumTypes.HarvardSingle: //HarvardPump
            case (int)PumpConfig.EnumTypes.Chemyx:
            case (int)PumpConfig.EnumTypes.ISCO:
                return (SerialDevice.IsSerialPortAvailable(NewCOM));
            default:
                return (false);
        }
    }

    public bool IsISCO { get => ISCOSelectedFlag; set => ISCOSelectedFlag = value; }

    #endregion

    #region SPECIFIC ADVANCED SYRINGE UI COMMANDS

    /// <summary>
    ///     Command to attach the currently selected syringe
    /// </summary>
    [LoggableAttribute(Message = "PumpBase : Attach syringe to pump", Severity = LoggingSeverity.Audit)]
    public ICommand AttachSyringeCommand {
        get
        {
            // Built on the first read and reused afterwards. AttachSyringeToPump catches its own
            // exceptions, and its bool result is discarded here.
            _attachSyringe ??= new RelayCommand(async void (pump) 
                                                    => await AttachSyringeToPump(pump), "AttachSyringeCommand");

            return _attachSyringe;
        }
    }

    private ICommand _attachSyringe;


    /// <summary>
    ///     Method used to attach a syringe from PumpBase.cs
    /// </summary>
    public static async Task<bool> AttachSyringeToPump(object pumpObj)
    {
        try
        {
            if (pumpObj is not PumpBase pump) return false;

            if (!pump.SelectedSyringe.HasValue)
            {
                ErrorLogger.Error("Cannot attached Null Syringe to pump", null, "PUMP");
                return false;
            }
            //switch to syringe edit mode
            pump.ToggleEditSyringeCommand.Execute(null);

            //copy the SyringeModelType
            pump.CurrentSyringe.SyringeModelType = pump.SelectedSyringe.Value.Value;
            pump.CurrentSyringe.InnerDiameter = SyringeFactory.Instance.NewInnerDiameter;
            pump.CurrentSyringe.PistonStroke = SyringeFactory.Instance.NewPistonStroke;
            pump.CurrentSyringe.MaxVolume = SyringeFactory.Instance.NewMaxVolume;
            await HardwareAbstraction.Instance.RegisterCommonDeviceProperties(pump, null);
            //send the required commands to set the needed parameters
            pump.UpdateSyringe();
            return true;
        }
        catch (Exception exception)
        {
            ErrorLogger.Error("Error attaching syringe to pump", exception, "PUMP");
            return false;
        }
    }

    #endregion

    /// <summary>
    /// The sensor stays set after Connect, so every pump connected later gets the same sensor until
    /// it is replaced.
    /// </summary>
    [UseConfigPropertyAttribute("PressureSensor")]
    public void SetPressureSensor(IPressureSensor pressureSensor)
    {
        AttachedPressure = pressureSensor;
    }
    public IPressureSensor? AttachedPressure { get; set; }

    /// <summary>
    /// Connect applies this only when it is above zero. The default of -1 leaves the pump's own
    /// wait unchanged.
    /// </summary>
    [UseConfigPropertyAttribute("PumpLoopWait")]
    public void SetPumpLoopWait(int waitTime)
    {
        NewPumpLoopWait = waitTime;
    }

    /// <summary>
    /// Builds the syringe from the saved "SyringeModelType", "InnerDiameter" and "PistonStroke"
    /// properties. When the device is null or has no model value, it uses the default for the pump
    /// type.
    /// </summary>
    private static Syringe GenerateSyringe(Device pump, PumpConfig.EnumTypes pumpType, string modelName = "")
    {
        string syringeModelAsString = pump?.DevicePropertyValue?.FirstOrDefault(p => p.Property.Name == "SyringeModelType")?.Value;

        if (!string.IsNullOrEmpty(syringeModelAsString))
        {
            // A stored number that matches a defined model is turned into that model's
            // description. For example, "6" becomes "SS 8mL", which FromDescription then maps back
            // to SS_8ml. Text values go straight to FromDescription.
            if (int.TryParse(syringeModelAsString, out int modelInt))
            {
                if (EnumHelper.EnumContainsValue(modelInt, typeof(SyringeConfig.EnumTypes)))
                {
                    syringeModelAsString = EnumHelper.Description((SyringeConfig.EnumTypes)modelInt);
                }
            }

            var syringeModel = EnumHelper.FromDescription<SyringeConfig.EnumTypes>(syringeModelAsString); //extension will return unknown if not found.

            // If the factory result is not a Syringe, the 'as' cast gives null, the diameter and
            // stroke overrides are skipped, and null is returned.
            var syringe = SyringeFactory.Instance.GenerateSyringeByType(syringeModel) as Syringe;

            string valueDiam = pump?.DevicePropertyValue?.FirstOrDefault(p => p.Property.Name == "InnerDiameter")?.Value;

            if (valueDiam != null)
            {
                // double.TryParse uses the current culture. Text that does not parse leaves the
                // factory's diameter in place, and the same holds for the stroke below.
                if (double.TryParse(valueDiam, out double parsedValueDiam))
                    if (syringe != null) syringe.InnerDiameter = parsedValueDiam;
            }

            string valueStroke = pump?.DevicePropertyValue?.FirstOrDefault(p => p.Property.Name == "PistonStroke")?.Value;

            if (valueStroke != null)
            {
                if (double.TryParse(valueStroke, out double parsedValueStroke))
                    if (syringe != null) syringe.PistonStroke = parsedValueStroke;
            }

            return syringe!;
        }

        // The direct cast throws InvalidCastException if the default syringe is not a Syringe.
        return (Syringe)GenerateSyringeFromPumpType(pumpType, modelName);
    }

    /// <summary>
    /// Harvard and Chemyx get SS_8ml and Cetoni gets Cetoni_XL_10ml. For ISCO, a model name
    /// containing "65" gives ISCO_65, and any other name, including the empty default, gives
    /// ISCO_260. Any other type throws.
    /// </summary>
    private static ISyringe GenerateSyringeFromPumpType(PumpConfig.EnumTypes pumpType, string modelName = "")
    {
        switch (pumpType)
        {
            case PumpConfig.EnumTypes.HarvardDouble:
            case PumpConfig.EnumTypes.HarvardSingle:
            case PumpConfig.EnumTypes.Chemyx:
                return SyringeFactory.Instance.GenerateSyringeByType(SyringeConfig.EnumTypes.SS_8ml)!;
            case PumpConfig.EnumTypes.Cetoni:
                return SyringeFactory.Instance.GenerateSyringeByType(SyringeConfig.EnumTypes.Cetoni_XL_10ml)!;
            case PumpConfig.EnumTypes.ISCO:
                if (modelName.Contains("65"))
                    return SyringeFactory.Instance.GenerateSyringeByType(SyringeConfig.EnumTypes.ISCO_65)!;
                return SyringeFactory.Instance.GenerateSyringeByType(SyringeConfig.EnumTypes.ISCO_260)!;
        }

        throw new MissingFieldException($"Pump {pumpType.Description()} type not found, you need to create a case for this pump in the factory");
    }

    /// <summary>
    /// Returns null when a serial driver does not report Connected after construction, when
    /// Cetoni's ConnectPump fails, or for an unhandled type. A failed serial driver is disposed
    /// first.
    /// </summary>
    public override async Task<IPump> Connect(Device? device = null)
    {
        var type = PumpConfig.GetEnumType(NewType);
        //Set the type from the connect method.
        IPump connectedPump;

        switch (type)
        {
            case PumpConfig.EnumTypes.HarvardDouble:
            {
                // NewLetter chooses which side of the dual pump this driver controls.
                var pump = new HarvardPump(NewCOM, NewBaud, NewLetter);

                if (!pump.Connected)
                {
                    pump.Dispose();
                    return null;
                }

                pump.BenchId = HardwareAbstraction.Instance?.CurrentBench?.BenchId;

                // The device record is looked up by name, bench and COM port only when the caller
                // passed none. A failed lookup leaves the device null, so the type's default
                // syringe is used.
                device ??= (await pump.TryGetDeviceByNameBenchAndComPortAsync()).resultDevice;

                pump.DeviceId = device?.DeviceId;
                pump.CurrentSyringe = GenerateSyringe(device, type);
                // Recorded only after a successful connection, so a failed attempt does not take
                // up the letter.
                comPortandPumpNumber.Add(new Tuple<string, string>(NewCOM, NewLetter));
                connectedPump = pump;
                break;

            }
            case PumpConfig.EnumTypes.HarvardSingle:
            {
                var pump = new HarvardPump(NewCOM, NewBaud);

                if (!pump.Connected)
                {
                    pump.Dispose();
                    return null;
                }

                pump.BenchId = HardwareAbstraction.Instance?.CurrentBench?.BenchId;

                device ??= (await pump.TryGetDeviceByNameBenchAndComPortAsync()).resultDevice;

                pump.DeviceId = device?.DeviceId;
                pump.CurrentSyringe = GenerateSyringe(device, type);
                connectedPump = pump;

                break;
            }
            case PumpConfig.EnumTypes.Chemyx:
            {
                var pump = new ChemyxOEM(NewCOM, NewBaud);

                if (!pump.Connected)
                {
                    pump.Dispose();
                    return null;
                }

                pump.BenchId = HardwareAbstraction.Instance?.CurrentBench?.BenchId;

                device ??= (await pump.TryGetDeviceByNameBenchAndComPortAsync()).resultDevice;

                pump.DeviceId = device?.DeviceId;
                pump.CurrentSyringe = GenerateSyringe(device, type);


                pump.Initialize();
                connectedPump = pump;
                
                break;
            }
            case PumpConfig.EnumTypes.Cetoni:
            {
                var pump = new neMESYS(NewName)
                {
                    IsSmart = true,
                    IsController = false,
                    BenchId = HardwareAbstraction.Instance?.CurrentBench?.BenchId
                };
            
                // Cetoni is looked up by name and bench only, with no port. The syringe is
                // assigned before the hardware connection is made.
                device ??= (await pump.TryGetDeviceByNameBenchAsync()).resultDevice;
                pump.CurrentSyringe = GenerateSyringe(device, type);
                // Only one Connect call at a time can run ConnectPump, using a 3-second timeout on
                // the shared lock.
                using (new HAL_Lock(neMESYS_Construction_Lock, TimeSpan.FromSeconds(3)))
                {
                    if (!pump.ConnectPump(NewName)) //will check if already connected
                    {
                        //if no longer available return false;
                        ErrorLogger.Warning("Could not connect pump??", null, "PUMP");
                        return null;
                    }
                }
                connectedPump = pump;
            
                break;
            }
            case PumpConfig.EnumTypes.ISCO:
            {
                var pump = new ISCO(NewCOM, NewBaud, NewUnitNumber,NewLetter);

                if (!pump.Connected)
                {
                    pump.Dispose();
                    return null;
                }
                // ISCO does no device lookup and sets no DeviceId. Saved syringe values are used
                // only when the caller passes a device. Otherwise the reported pump Model chooses
                // between ISCO_65 and ISCO_260.
                pump.CurrentSyringe = GenerateSyringe(device, type, pump.Model);
                pump.BenchId = HardwareAbstraction.Instance?.CurrentBench?.BenchId;
                pump.SetCurrentPump();
                connectedPump = pump;
                break;
            }
            default:
                return null;
        }

        // Steps shared by every connected type.
        if (NewNickname != null) connectedPump.Nickname = NewNickname;

        // Clearing the port and letter runs their setters, which recompute ConnectEnabled. The
        // next line then forces it false anyway. Type, baud, name, unit number and grid position
        // stay for the next pump.
        NewLetter = null;
        NewCOM = null;
        NewNickname = null;

        ConnectEnabled = false;
        COMSelectedFlag = false;

        // The type name comes from NewType, which Connect itself does not change.
        connectedPump.SetType(PumpConfig.GetEnumType(NewType).ToString());
        
        if (AttachedPressure is not null)
            connectedPump.PressureSensor = AttachedPressure;
        connectedPump.GridPosition = NewGridPosition;
        // The '!' assumes HardwareAbstraction.Instance exists here, unlike the null-conditional
        // reads of the bench id above.
        connectedPump.DeviceNumber = HardwareAbstraction.Instance!.GetNewDeviceNumber();
        if (NewPumpLoopWait > 0) connectedPump.PumpLoopWait = NewPumpLoopWait;
        
        SetLoggingClass(connectedPump);
        
        return connectedPump;
    }

    #region Properties

    private string newLetter = null;

    /// <summary>
    /// This setter and the port, baud, name and unit number setters below all call
    /// SetConnectStatus, so ConnectEnabled changes as soon as any of these values changes.
    /// </summary>
    public override string NewLetter
    {
        get => newLetter;
        set
        {
            newLetter = value;
            SetConnectStatus();
        }
    }

    private string newCOM;

    public override string NewCOM
    {
        get => newCOM;
        set
        {
            newCOM = value;
            // A null port clears COMSelectedFlag, which Connect does when it resets NewCOM.
            COMSelectedFlag = value != null;
            SetConnectStatus();
        }
    }

    /// <summary>
    /// 115200 applies only until ResetFromDeviceType replaces it with the type's default baud.
    /// </summary>
    private int newBaud = 115200;

    public override int NewBaud
    {
        get => newBaud;
        set
        {
            newBaud = value;
            SetConnectStatus();
        }
    }

    private string newName;

    public override string NewName
    {
        get => newName;
        set
        {
            newName = value;
            SetConnectStatus();
        }
    }

    /// <summary>
    /// The default of 2 is one of the seven addresses offered by AvailableUnitNumbers.
    /// </summary>
    private int newUnitNumber = 2;
    public override int NewUnitNumber
    {
        get => newUnitNumber;
        set
        {
            newUnitNumber = value;
            SetConnectStatus();
        }
    }

    public List <string> AvailableCetonis
    {
        get
        {
            // Cetonis are asked for only while the Cetoni type is selected. For any other type a
            // new empty list is returned, so CanConfigDeviceConnect's Cetoni check fails.
            if (NewType == (int)PumpConfig.EnumTypes.Cetoni)
            {
                AuditLogger.Info("Trying to get list of Cetonis", "GENERAL");
                return neMESYS.ConnectedCetonis;
            }

            return new List <string>();
        }
    }

    /// <summary>
    ///     Returns a list of available letters to be assigned to a dual harvard.
    /// </summary>
    public List <string> AvailableHarvardLetters
    {
        get
        {
            // Removes from HarvardPump.HarvardLetterList every letter recorded in
            // comPortandPumpNumber for the selected port, then returns that list.
            foreach (var tuple in comPortandPumpNumber)
            {
                if (tuple.Item1 == newCOM) HarvardPump.HarvardLetterList.Remove(tuple.Item2);
            }

            return HarvardPump.HarvardLetterList;
        }
    }

    /// <summary>
    ///     The list of available addresses for ISCO Pumps.
    /// </summary>
    public static List <int> AvailableUnitNumbers => new List <int> { 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>
    ///     Returns the list of available letters for ISCO pumps.
    /// </summary>
    public List <string> AvailableISCOLetters
    {
        get => availableISCOLetters;
        set => availableISCOLetters = value;
    }

    /// <summary>
    ///     Property that returns the current availible letters based on the selected pump type
    /// </summary>
    public List <string> AvailableLetters => NewType == (int)PumpConfig.EnumTypes.HarvardDouble ? AvailableHarvardLetters : AvailableISCOLetters;

    /// <summary>
    /// -1 means no value was configured.
    /// </summary>
    private int _newPumpLoopWait = -1;

    public int NewPumpLoopWait
    {
        get => _newPumpLoopWait;
        set
        {
            SetAndNotify(ref _newPumpLoopWait, value, nameof(NewPumpLoopWait));
        }
    }

    #endregion

    /// <summary>
    /// Exits without changing anything when no type is selected or the type's config is disabled. A
    /// serial type with a port and a positive baud is enabled, except a Harvard dual or ISCO that
    /// has no letter. For example, ISCO on a chosen port with "A" preset is enabled, while a
    /// Harvard dual is not until a letter is picked. A named type needs only a non-null NewName,
    /// and anything else disables Connect.
    /// </summary>
    public void SetConnectStatus()
    {
        if (NewType < 0) return;
        
        var config = DeviceTypeList.First(x => x.GetTypeInt() == NewType);

        if (!config.GetEnabled()) return;

        if (config.GetSerial()
            && NewCOM != null
            && NewBaud > 0)
        {
            if((config.IsHarvardDual() || config.IsISCO()) && NewLetter == null)
                ConnectEnabled = false;
            else
                ConnectEnabled = true;
        }
        else if (config.HasSerialNumber()
                 && NewName != null)
            ConnectEnabled = true;
        else ConnectEnabled = false;
    }
}

/// <summary>
/// Logs each property change of a pump. A null sender is ignored. A sender that is not an IPump
/// fails the cast, and that error is caught and logged like any other.
/// </summary>
public class PumpManagedEventCollection : ManagedEventCollection<IPump>
{
    protected override void PropertyChange(object? pump, PropertyChangedEventArgs ea)
    {
        if (pump == null)
        {
            return;
        }

        try
        {
            LoggingControl.PumpLog((IPump)pump, ea.PropertyName);
        }
        catch (Exception exception)
        {
            ErrorLogger.Error("Pump Property Change Error Caught!", exception, "SYSTEM");
        }
    }
}
