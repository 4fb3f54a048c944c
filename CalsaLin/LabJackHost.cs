using System.Collections.Generic;
using GeneralServices;
using LabJack.LabJackUD;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;



namespace CalsaLin;
[ConfigurableDevice(DeviceConnectType.Direct)]
public class LabJackHost : DeviceBase, ILabJackDevice, IHostDevice<ILabJackAnalogSubDevice>

{
    #region Fields
    /// <summary>
    /// Open device handle; every LJUD call on this host goes through u6.ljhandle.
    /// </summary>
    protected U6 u6;
    private LJUD.IO ioType;
    private LJUD.CHANNEL channel;
    /// <summary>
    /// Scratch fields written by reference from GetFirstResult and GetNextResult, so they hold the
    /// last result read.
    /// </summary>
    private double dblValue, dummyDouble;
    private int dummyInt;
    public bool CheckingForValues;
    public bool connected;
    public bool expansionBoardAttached;
    public int[] labjacks;

    #endregion
    #region Properties
    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Controller;

    public override string DisplayUnits { get; }

    public override string Type { get; protected set; } = "LabJackHost";


    public List<ILabJackSubDevice> AttachedDevices { get; private set; } = new List<ILabJackSubDevice>();


    /// <summary>
    /// Main device update frequency
    /// </summary>
    private int SleepMilliseconds = 200;
    /// <summary>
    /// Kept in step with SleepMilliseconds by the UpdateFrequency setter: 5 Hz gives 200 ms.
    /// </summary>
    private double updateFrequency = 5;

    ///Sets all the analog ports to check for. 
    public List<int> ContinuousAnalog = new List<int>();
    /// <summary>
    /// A list of the differential pairs of continuous analog ports. Item1 is the positive port, Item2 is the negative port.
    /// </summary>
    public List<(int, int)> ContinuousDifferential = new List<(int, int)>();
    /// <summary>
    /// List of addresses that the labjack get returns are requested on.
    /// </summary>
    public List<int> RequestedAnalog = new List<int>();
    /// <summary>
    /// Boolean for if the connection with the labjack is continuously checking for a good connection.
    /// </summary>
    public bool IsCommunicationGood { get; set; } = true;
    /// <summary>
    /// The collection of the address and the retrieved analog values from the labjack requests.
    /// </summary>
    private ObservableCollection<Tuple<int, double>> _requestedAnalogResults = new ObservableCollection<Tuple<int, double>>();
    /// <summary>
    /// The previous analog values recorded by the labjack, requested and retrieved.
    /// </summary>
    public Collection<Tuple<int, double>> PreviousAnalogResults = new Collection<Tuple<int, double>> { Tuple.Create<int, double>(0, 1),
                                                                                                       Tuple.Create<int, double>(1, 2),
                                                                                                       Tuple.Create<int, double>(2, 3),
                                                                                                       Tuple.Create<int, double>(3, 4) };

    public List<AnalogIn> UsedAnalogPorts = new List<AnalogIn>();
    public List<RelayOut> UsedRelayPorts = new List<RelayOut>();
    #endregion
    #region Constructor
    public LabJackHost(string labJackSN) : base()
    {
        IsController = true;
        BrandName = "LabJack";
        if (labJackSN == null)
        {
            throw new ArgumentNullException("Serial Number null (" + labJackSN + "): Cannot create a LabJack without a Serial number");
        }
        // Connect throws ArgumentException if the device cannot be opened, so no half-built host
        // escapes.
        Connect(labJackSN);
        AuditLogger.Info("Connected To LabJack " + labJackSN);
    }
    #endregion

    #region Methods
    private void Connect(string labJackSN)
    {
        SerialNumber = labJackSN;
        Name = "LabJack SN:" + labJackSN;
        try
        {
            u6 = new LabJack.LabJackUD.U6(LJUD.CONNECTION.USB, SerialNumber, false);
        }
        catch (LabJackUDException ex)
        {
            throw new ArgumentException("LabJack Connection Issue", ex.ToString());
        }
        // Resets pin configuration right after opening, so the unit starts from its default pin
        // setup.
        LJUD.ePut(u6.ljhandle, LJUD.IO.PIN_CONFIGURATION_RESET, 0, 0, 0);
    }

    public void SetupAnalogPort(int labJackAnalogPort, int labJackAnalogReference = -1)
    {
        // Accepts 0 to 14 inclusive, which is one more than the 0-13 in the message.
        if (labJackAnalogPort < 0 || labJackAnalogPort > 14)
        {
            throw new Exception("Analog Port out of Range (0-13)");
        }
        // Ports are added without a duplicate check, so setting up a port twice lists it twice,
        // and RemoveAnalogPort takes away only one entry.
        UsedAnalogPorts.Add((AnalogIn)labJackAnalogPort);
        if (labJackAnalogReference >= 0)
        {
            UsedAnalogPorts.Add((AnalogIn)labJackAnalogReference);
        }

        try
        {
            LJUD.ePut(this.u6.ljhandle, LJUD.IO.PUT_CONFIG, LJUD.CHANNEL.AIN_RESOLUTION, 0, 0);

            // Sets the range through a raw value of 3, not a named LJUD.RANGES member;
            // SetVoltageRange can override it later.
            LJUD.ePut(this.u6.ljhandle, LJUD.IO.PUT_AIN_RANGE, (LJUD.CHANNEL)labJackAnalogPort, 3, 0);
        }
        catch (LabJackUDException ex)
        {
            throw new ArgumentException("LabJack Connection Issue", ex.ToString());
        }
    }

    public void SetupDigitalPort(RelayOut portAddress)
    {
        // Only relay pins 8 to 19 inclusive are accepted.
        if (portAddress < RelayOut.RLY0 || portAddress > RelayOut.RLY11)
        {
            throw new Exception("Relay Port out of Range (8-19)");
        }
        try
        {

            // Only marks the pin as taken; nothing is written to the device here.
            UsedRelayPorts.Add(portAddress);
        }
        catch (LabJack.LabJackUD.LabJackUDException ex)
        {
            throw new ArgumentException("LabJack Connection Issue", ex.ToString());
        }
    }

    /// <summary>
    /// Sets the voltage range for measuring analog input on a particular port.
    /// </summary>
    /// <param name="labJackAnalogPort">The port to which the voltage range relates</param>
    /// <param name="voltageRange">The range of voltages to be measured on the designated port</param>
    /// <returns>A boolean saying whether or not the assignment succeeded</returns>
    public bool SetVoltageRange(int labJackAnalogPort, LJUD.RANGES voltageRange = LJUD.RANGES.BIP5V)
    {
        AuditLogger.Info($"Setting voltage range for AIN{labJackAnalogPort} to {voltageRange}");

        try
        {
            // Choices for voltage range are: LJUD.RANGES.BIP10V, BIP5V, BIP2V, BIP1V, BIPPT1V, BIPPT01V; or UNI10V, UNI5V, UNI2V, UNI1V, UNIP1V, UNIP01V;
            LJUD.ePut(this.u6.ljhandle, LJUD.IO.PUT_AIN_RANGE, (LJUD.CHANNEL)labJackAnalogPort, (double)voltageRange, 0);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Setting voltage range for AIN{labJackAnalogPort} to {voltageRange} FAILED!!", ex, "PUMP", true);
            return false;
        }
    }

    /// <summary>
    /// Gets a list of the possible voltage ranges known to the software.
    /// </summary>
    /// <returns>A dictionary where Key is name of range in software and Value is the UI-friendly display form</returns>
    public static Dictionary<string, string> VoltageRanges()
    {
        Dictionary<string, string> ranges = new();

        foreach (LJUD.RANGES voltageRange in Enum.GetValues(typeof(LJUD.RANGES)))
        {
            string voltageRangeName = voltageRange.ToString();

            bool isBipolar = false;
            bool isUnipolar = false;

            if (voltageRangeName.StartsWith("BIP"))
            {
                isBipolar = true;
                // Removes the three-letter polarity prefix, so "BIP5V" becomes "5V".
                voltageRangeName = voltageRangeName[3..];
            }
            else if (voltageRangeName.StartsWith("UNI"))
            {
                isUnipolar = true;
                voltageRangeName = voltageRangeName[3..];
            }

            if (voltageRangeName.EndsWith('V'))
            {
                // Ends with Volts
                voltageRangeName = voltageRangeName[..voltageRangeName.IndexOf('V')];

                // 'P' marks the decimal point: "PT1" splits into "" and "T1".
                var parts = voltageRangeName.Split('P');

                double voltValue;
                if (parts.Length == 1)
                {
                    // No decimals
                    _ = double.TryParse(parts[0], out voltValue);
                }
                else
                {
                    if (parts[0] == null)
                    {
                        parts[0] = "0";
                    }

                    _ = double.TryParse(parts[0], out double volt);
                    _ = double.TryParse("0." + parts[1], out double decimalVolt);

                    // Example: "1P5" gives 1 + 0.5 = 1.5, shown as "Bipolar 1.5V". A part that
                    // fails to parse counts as 0.
                    voltValue = volt + decimalVolt;
                }
                // Switch the voltage range to be formatted
                voltageRangeName = (isBipolar ? "Bipolar " : isUnipolar ? "Unipolar " : null) + voltValue.ToString() + "V";
            }

            // Add throws on a duplicate key, so this relies on LJUD.RANGES names being unique.
            ranges.Add(voltageRange.ToString(), voltageRangeName);
        }

        return ranges;
    }
    /// Set the labjack channel (pin) you want to request continuous measurements from. 
    public void SetAnalogPort(int labJackAnalogPort)
    {
        // Clears the request list and the results, so only this port is tracked until the next
        // GetRequested rebuilds them.
        RequestedAnalog = new List<int>();
        _requestedAnalogResults = new ObservableCollection<Tuple<int, double>>();
        LJUD.AddRequest(this.u6.ljhandle, LJUD.IO.GET_AIN, labJackAnalogPort, 0, 0, 0);
        RequestedAnalog.Add(labJackAnalogPort);
    }
    #region Removing used assets methods
    /// <summary>
    /// This removes all assets that have been requested to check for by their given address, including a differential pair where it is the positive port (supersedes and takes precedence).
    /// </summary>
    /// <param name="labJackAnalogPort"></param>
    public void RemoveAnalogPort(int labJackAnalogPort)
    {
        ContinuousAnalog.Remove(labJackAnalogPort);

        // Walks backwards so RemoveAt does not shift entries that are still to be checked.
        for (int i = ContinuousDifferential.Count - 1; i >= 0; i--)
        {
            if (ContinuousDifferential[i].Item1 == labJackAnalogPort)
            {
                // Frees the negative port of a pair whose positive port is removed; pairs where
                // this port is the negative one are kept.
                if (UsedAnalogPorts.Contains((AnalogIn)ContinuousDifferential[i].Item2))
                {
                    UsedAnalogPorts.Remove((AnalogIn)ContinuousDifferential[i].Item2);
                }
                ContinuousDifferential.RemoveAt(i);
            }
        }

        RequestedAnalog.Remove(labJackAnalogPort);

        if (UsedAnalogPorts.Contains((AnalogIn)labJackAnalogPort))
        {
            UsedAnalogPorts.Remove((AnalogIn)labJackAnalogPort);
        }
        // Raised as a static property change even though UsedAnalogPorts is an instance list.
        NotifiableBase.NotifyStaticPropertyChanged("UsedAnalogPorts");

    }
    #endregion


    /// <summary>
    /// Get continuous measurements from an analog port on the labjack with on the interval defined by SetTimer
    /// </summary>
    /// <param name="labJackAnalogPort">The analog port </param>
    public void SetAnalogPortContinuous(int labJackAnalogPort)
    {
        ContinuousAnalog.Add(labJackAnalogPort);
    }

    // Physically wire AIN0 (positive) and AIN1 (negative)
    public void SetAnalogPortContinuousDifferential(int labJackAnalogPort, int labJackAnalogPortReference)
    {
        ContinuousDifferential.Add((labJackAnalogPort, labJackAnalogPortReference));
    }


    // This function requests all add requests, and yields their results in the collection: RequestedAnalogResults.
    public void GetRequested()
    {
        // Each cycle starts from empty, so results the caller has not read are dropped and
        // replaced.
        RequestedAnalog = new List<int>();
        _requestedAnalogResults = new ObservableCollection<Tuple<int, double>>();
        foreach (int labJackAnalogPort in ContinuousAnalog)
        {
            LJUD.AddRequest(this.u6.ljhandle, LJUD.IO.GET_AIN, labJackAnalogPort, 0, 0, 0);
            RequestedAnalog.Add(labJackAnalogPort);
        }

        foreach ((int, int) positiveNegativePair in ContinuousDifferential)
        {
            int labJackAnalogPort = positiveNegativePair.Item1;
            int labJackAnalogPortReference = positiveNegativePair.Item2;

            // Positive voltagePortNumber and negative voltagePortNumberB. Remember to physically wire AIN0 (positive) and AIN1 (negative)
            LJUD.AddRequest(this.u6.ljhandle, LJUD.IO.GET_AIN_DIFF, labJackAnalogPort, 0, labJackAnalogPortReference, 0);
            // The result comes back on the positive channel, so the pair is tracked by its
            // positive port.
            RequestedAnalog.Add(labJackAnalogPort);



        }
        // Runs on the thread that calls it; under ContinuousCheckForValues that is the dispatcher
        // thread.
        ExecuteRequests();

    }

    public bool InAnalogResults(int key)
    {
        foreach (Tuple<int, double> item in this.RequestedAnalogResults)
        {
            if (item.Item1 == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Return the analog voltage from the LabJack port. Removes it from the collection.
    /// </summary>
    /// <param name="labJackAnalogPort">the labjack port to get the voltage</param>
    /// <returns></returns>
    public double GetAnalogPortValue(int labJackAnalogPort)
    {
        foreach (Tuple<int, double> item in this.RequestedAnalogResults)
        {
            if (item.Item1 == labJackAnalogPort)
            {
                // Removing inside the foreach is only safe because the return follows at once.
                RequestedAnalogResults.Remove(item);
                return item.Item2;
            }
        }

        // NaN means no reading for this port in the current cycle, or it was already taken.
        return double.NaN;

    }

    internal double GetPreviousAnalogPortValue(int labJackAnalogPort)
    {
        foreach (Tuple<int, double> item in this.PreviousAnalogResults)
        {
            if (item.Item1 == labJackAnalogPort)
            {
                PreviousAnalogResults.Remove(item);
                return item.Item2;
            }
        }

        // A missing port gives 0, not NaN, so the caller cannot tell it from a real zero reading.
        return 0;
    }
    ///Executes the requests from the AddRequest method.
    public void ExecuteRequests()
    {
        bool noMoreData = false;
        // The outer loop only runs once: every path leaves by return or break.
        while (!noMoreData)

        {
            try
            {
                LJUD.GoOne(this.u6.ljhandle);
                LJUD.GetFirstResult(this.u6.ljhandle, ref ioType, ref channel, ref dblValue, ref dummyInt, ref dummyDouble);
            }
            catch (LabJackUDException lue)
            {
                ErrorLogger.Error("LabJack Connection Issue", lue, "PUMP", true);
                break;
            }

            bool endofData = false;
            while (!endofData)
            {

                switch (ioType)
                {
                    case LJUD.IO.GET_AIN:
                    case LJUD.IO.GET_AIN_DIFF:
                        // Results on channels that were not requested are dropped, so they do not
                        // count towards the total below.
                        if (RequestedAnalog.Contains((int)channel))
                        {
                            RequestedAnalogResults.Add(Tuple.Create((int)channel, dblValue));
                        }
                        break;
                    case LJUD.IO.GET_DIGITAL_BIT:
                        break;
                    case LJUD.IO.GET_DIGITAL_PORT:
                        break;
                    case LJUD.IO.GET_COUNTER:
                        break;
                    default:
                        break;
                }

                // Returns as soon as every requested port has one result. If a channel answers
                // twice the counts may never match, and the loop then ends on
                // NO_MORE_DATA_AVAILABLE.
                if (RequestedAnalog.Count == RequestedAnalogResults.Count)
                {
                    // Notifies only when all requested ports have returned; on an early end,
                    // results are stored but no notification is raised.
                    OnPropertyChanged("RequestedAnalogResults");
                    // Got all the results
                    return;
                }

                try
                {
                    LJUD.GetNextResult(this.u6.ljhandle, ref ioType, ref channel, ref dblValue, ref dummyInt, ref dummyDouble);
                }
                catch (LabJackUDException lue)
                {
                    // NO_MORE_DATA_AVAILABLE is the normal end of the results; any other error is
                    // logged and the method returns.
                    if (lue.LJUDError == LJUD.LJUDERROR.NO_MORE_DATA_AVAILABLE)
                    {
                        endofData = true;
                    }
                    else
                    {
                        ErrorLogger.Error("LabJack Connection Issue", lue, "PUMP", true);
                        return;
                    }
                }
            }

            return;
        }
    }

    /// <summary>
    /// This method continuously retrieves the voltage values of the requested address using the GetRequested() method and its subsequent ExecuteRequests() performed and evaluated in their own methods.
    /// It is perfomed every fixed step of the badly named SleepMilliseconds.
    /// Though badly named, the instructions to do this are included in this method.
    /// </summary>
    /// <param name="sleep">The rate in ms to execute the continuous requests</param>
    public void ContinuousCheckForValues(int sleep = 200)
    {
        SleepMilliseconds = sleep;
        // The flag stops a second loop from starting; later calls only change the period.
        if (CheckingForValues == false)
        {
            CheckingForValues = true;
            // The loop runs on the dispatcher of the calling thread, so that thread must run a
            // dispatcher for it to start, and the hardware calls block it.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, async () =>
            {
                while (CheckingForValues)
                {

                    #region Subtraction of time


                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    //task that takes variable amount of time (0 to 10s)
                    GetRequested();

                    sw.Stop();


                    // Subtracts the time spent reading from the period, with a floor of 10 ms.
                    // Example: a 200 ms period with a 150 ms read waits 50 ms; a 300 ms read waits
                    // 10 ms.
                    await Task.Delay(Math.Max(10, SleepMilliseconds - (int)(sw.Elapsed.TotalMilliseconds)));
                    #endregion
                    //instead of 'await Task.Delay(SleepMilliseconds);'
                    //where SleepMilliseconds is the time the hardware needs
                }
            });
        }
    }

    /// <summary>
    /// Sets the relayAddress on the labjack to ON (1) and prints out the result of the set statement to the debug stream. 
    /// </summary>
    /// <param name="relayAddress">The relay address you would like to set ON</param>
    public void SetDigitalON(int relayAddress)
    {
        try
        {
            LJUD.AddRequest(this.u6.ljhandle, LJUD.IO.PUT_DIGITAL_BIT, relayAddress, 1, 0, 0);
            LJUD.GoOne(this.u6.ljhandle);

            double dblValue = -1;
            LJUD.IO ljIOType = LJUD.IO.GET_DIGITAL_BIT;
            // Reads back the first result into relayAddress, so the log shows the channel and
            // value the driver reports.
            LJUD.GetFirstResult(this.u6.ljhandle, ref ljIOType, ref relayAddress, ref dblValue, ref dummyInt, ref dummyDouble);

            AuditLogger.Notice($"Setting Digital IO: {relayAddress} : Value = {dblValue}");
        }
        catch (LabJackUDException ex)
        {
            ErrorLogger.Error($"Error: trying to set LabJack Relay {relayAddress} to ON", ex);
        }
    }

    /// <summary>
    /// Sets the relayAddress on the labjack to OFF (0) and prints out the result of the set statement to the debug stream. 
    /// </summary>
    /// <param name="relayAddress">The relay address you would like to set OFF</param>
    public void SetDigitalOFF(int relayAddress)
    {
        try
        {
            LJUD.AddRequest(this.u6.ljhandle, LJUD.IO.PUT_DIGITAL_BIT, relayAddress, 0, 0, 0);
            LJUD.GoOne(this.u6.ljhandle);

            double dblValue = -1;
            LJUD.IO ljIOType = LJUD.IO.GET_DIGITAL_BIT;

            // Same read-back as SetDigitalON; dblValue stays -1 unless the driver fills it in.
            LJUD.GetFirstResult(this.u6.ljhandle, ref ljIOType, ref relayAddress, ref dblValue, ref dummyInt, ref dummyDouble);

            AuditLogger.Notice($"Setting Digital IO: {relayAddress} : Value = {dblValue}");
        }
        catch (LabJackUDException ex)
        {
            ErrorLogger.Error($"Error: trying to set LabJack Relay {relayAddress} to OFF", ex);
        }
    }

    #endregion
    #region PermittedAnalogIn and Out

    public IEnumerable<ILabJackAnalogSubDevice> ConnectSubDevices(JArray subDeviceConfig = null)
    {
        // Returns null rather than an empty list, so callers must check for null.
        return null; // not expected to connect LabJackIn Sub Devices since only used for LabJack Out
    }

    public IEnumerable<IDeviceBase> GetDevices()
    {
        return AttachedDevices;
    }

    public bool RemoveSubDevice(IDeviceBase device)
    {
        if (device is not ILabJackSubDevice labJackSub)
        {
            ErrorLogger.Error("Error: trying to remove LabJack Sub Device from Host that is an invalid device type: " + device.DeviceType);
            return false;
        }
        else if (!AttachedDevices.Any(dev => dev.DeviceId == labJackSub.DeviceId))
        {
            ErrorLogger.Error("Error: trying to remove LabJack Sub Device from Host that does not have matching DeviceId in list: " + device.DeviceId);
            return false;
        }

        // Removes by reference, so a different object with the same DeviceId passes the check
        // above but gives false here.
        bool success = AttachedDevices.Remove(labJackSub);

        if (labJackSub is ILabJackDigitalSubDevice digitalSub)
        {
            // The relay pin is freed even if the reference removal failed.
            UsedRelayPorts.Remove(digitalSub.PinAddress);
        }

        if (!success)
        {
            ErrorLogger.Error("Error: trying to remove LabJack Sub Device from Host that does not have matching Device in list: " + device.Nickname);
        }

        return success;
    }

    public List<string> AnalogInListAvailable
    {
        get
        {
            // Removes one entry per used port, so a port listed twice in UsedAnalogPorts is still
            // hidden after one removal.
            List<string> available = Enum.GetNames(typeof(AnalogIn)).ToList();
            foreach (AnalogIn analogIn in UsedAnalogPorts)
            {
                available.Remove(analogIn.ToString());
            }
            return available;
        }
    }
    public List<RelayOut> RelayOutPinListAvailable
    {
        get
        {
            List<RelayOut> available = new List<RelayOut>();
            foreach (RelayOut relayOut in Enum.GetValues(typeof(RelayOut)))
            {
                if (!UsedRelayPorts.Any(x => Equals(x, relayOut)))
                {
                    available.Add(relayOut);
                }
            }
            return available;
        }
    }
    public double UpdateFrequency
    {
        get
        {
            return updateFrequency;
        }
        set
        {
            updateFrequency = value;
            // Integer period in milliseconds: 3 Hz gives floor(333.3) = 333. Setting 0 gives
            // infinity, which turns into an undefined integer.
            SleepMilliseconds = (int)Math.Floor(1000 / value);
            OnPropertyChanged("UpdateFrequency");
        }
    }

    public List<(string, string)> DifferentialListAvailable
    {
        get
        {
            List<(string, string)> list = new List<(string, string)>();
            List<string> available = Enum.GetNames(typeof(AnalogIn)).ToList();
            foreach (AnalogIn analogIn in UsedAnalogPorts)
            {
                available.Remove(analogIn.ToString());
            }

            // Offers only even/odd neighbours that are both free, such as (AIN0, AIN1) or (AIN2,
            // AIN3), never (AIN1, AIN2).
            for (int i = 0; i < available.Count - 1; i++)
            {
                // Assumes the AnalogIn value matches its order in the enum, so neighbouring names
                // are neighbouring ports.
                int value = (int)(AnalogIn)Enum.Parse(typeof(AnalogIn), available[i]);
                int nextValue = (int)(AnalogIn)Enum.Parse(typeof(AnalogIn), available[i + 1]);
                if (value % 2 == 0 && nextValue == value + 1)
                {
                    list.Add((available[i], available[i + 1]));
                }
            }
            return list;
        }
    }
    public List<string> LabJackAvailableAINDiffList
    {
        get
        {
            List<string> fullList = new List<string>();
            foreach (var (AIN0, AIN1) in DifferentialListAvailable)
            {
                fullList.Add(AIN0 + ", " + AIN1);
            }

            return fullList;
        }
    }

    /// <summary>
    /// The collection of the address and the retrieved analog values from the labjack requests.
    /// </summary>
    public ObservableCollection<Tuple<int, double>> RequestedAnalogResults
    {
        get
        {
            return _requestedAnalogResults;
        }
    }
    #endregion
}
