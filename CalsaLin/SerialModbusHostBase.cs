/*
 * Acts as a serial Modbus master over one port and runs queued commands against the devices on it,
 * one at a time. The constructor sets up the port, logs whether it opened, wraps it with 250 ms
 * read and write timeouts and builds an RTU or ASCII master on it. Callers queue commands with
 * AddQueueToStream(slave, cmd); StartStreaming launches one background loop, StreamAwayAsync, that
 * dequeues and runs them in arrival order with a pause after each. Dispose cancels the shared
 * token, which ends that loop. Derived classes supply device discovery and the reads.
 */
using GeneralServices;
using Newtonsoft.Json.Linq;
using NModbus;
using NModbus.Serial;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.MODBUS)]
    public abstract class SerialModbusHostBase : DeviceBase, IModbusHost
    {
        /// <summary>
        /// The constructor always assigns this and maxAddrTries, so these initial values are
        /// replaced by the constructor arguments.
        /// </summary>
        protected readonly byte startingAddress = 1;
        protected readonly byte maxAddrTries = 1;
        protected SerialDevice Serial = new SerialDevice();
        protected CancellationTokenSource cts = new CancellationTokenSource();



        public abstract IEnumerable<IModbusSlave> ConnectSubDevices(JArray subDeviceConfig = null);
        public abstract bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration);
        public abstract bool ReadModbusDeviceInfo(IModbusSlave controller);

        private bool disposed = false;

        protected List<IModbusSlave> Devices { get; private set; }
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.MODBUS_HOST;

        #region Specified in this class
        internal object _streamLock = new object();
        #endregion

        public SerialModbusHostBase(string comPort, int baud = 19200, bool isRTU = true, byte startingAddr = 0x0, byte maxAddressTries = 1,
                                    Parity parity = Parity.Odd, string newline = "\r\n")
        {
            IsController = true;
            ComPort = comPort;
            BaudRate = baud;
            startingAddress = startingAddr;
            maxAddrTries = maxAddressTries;
            Devices = new List<IModbusSlave>();

            // Eight data bits and one stop bit are fixed; only the port, baud, parity and newline
            // come from the arguments.
            Serial.SetupSerial(ComPort, BaudRate, newline, parity, 8, StopBits.One);

            // A failure to open is only logged, so construction still completes and a master is
            // built on the port either way.
            try
            {
                if (Serial.VerifyOpen() == true)
                {
                    AuditLogger.Debug("Serial Port Verified Open", "GENERAL");
                }
                else
                {
                    AuditLogger.Warning($"{nameof(SerialModbusHostBase)}: Unable to open the serial port? ({comPort})", "SYSTEM");
                }
            }
            catch (Exception ioe)
            {
                ErrorLogger.Error($"{nameof(SerialModbusHostBase)}: Unable to open the serial port? ({comPort})", ioe, "SYSTEM", true);
            }

            // A 250 ms timeout bounds each read and write, so an unanswered request fails instead
            // of blocking the streaming loop.
            SerialPortAdapter stream = new SerialPortAdapter(Serial.sport) { ReadTimeout = 250, WriteTimeout = 250 };
            var factory = new ModbusFactory();
            if (isRTU)
            {
                Master = factory.CreateRtuMaster(stream);
                AuditLogger.Debug("Created RTU Master", "GENERAL");
            }
            else
            {
                Master = factory.CreateAsciiMaster(stream);
                AuditLogger.Debug("Created Ascii Master", "GENERAL");
            }
        }

        public virtual IEnumerable<IDeviceBase> GetDevices()
        {
            return Devices;
        }

        ConcurrentQueue<QueuedComRequest> _modbusQueue = new ConcurrentQueue<QueuedComRequest>();
        /// <summary>
        /// Commands run in FIFO order, but only once StartStreaming has started the loop.
        /// </summary>
        public void AddQueueToStream(IModbusSlave modbusSlave, QueuedComRequest cmd)
        {
            _modbusQueue.Enqueue(cmd);

        }

        #region Specified in Documentation - in interface
        private bool _shufflePriority = false;
        public bool ShufflePriority { get => _shufflePriority; set => SetAndNotify(ref _shufflePriority, value); }
        /// <summary>
        /// Checked twice: the outer test skips the lock in the common case, and the test inside the
        /// lock stops two callers from both starting a loop.
        /// </summary>
        public void StartStreaming()
        {
            if (!IsStreaming)
            { // double-check

                lock (_streamLock)
                {
                    if (IsStreaming == true) return;

                    IsStreaming = true;
                    // Passing the token to Task.Run keeps the loop from starting at all if the
                    // source is already cancelled.
                    Task.Run(async () => await StreamAwayAsync(cts.Token), cts.Token);
                }
            }
        }

        /// <summary>
        /// Runs until IsStreaming is cleared or the token is cancelled. A cancel that arrives
        /// during a Task.Delay ends the task by throwing, so the closing log line runs only when
        /// the loop condition turns false.
        /// </summary>
        public virtual async Task StreamAwayAsync(CancellationToken ct)
        {
            while (IsStreaming && !ct.IsCancellationRequested)
            {
                if (_modbusQueue.IsEmpty)
                {
                    // An empty queue is polled every 5 ms.
                    await Task.Delay(5, ct);
                    continue;
                }

                if (!_modbusQueue.TryDequeue(out QueuedComRequest serialCom))
                {
                    // can't dequeue for some reason - maybe multitasking hogging queue???
                    ErrorLogger.Error("SftreamAwayAsync: No commands in queue", null, "SYSTEM", true);
                }
                else
                {
                    // An exception from a command is logged and swallowed, so one failing command
                    // does not stop the loop.
                    try
                    {
                        // do this so you cannot sneak commands in between checking and executing commands.
                        // external commands are still enqueued - and we want the listener to wait until they are finished. If you check, then internal command is executed - it can bump the external.....
                        serialCom.action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.Error($"{nameof(StreamAwayAsync)}: Error executing queued command", ex, "SYSTEM", true);
                    }
                    // The pause after a command is its delay, capped at 50 ms: a delay of 200
                    // waits 50 ms, and a delay of 10 waits 10 ms.
                    await Task.Delay(Math.Min(50, serialCom.delay), ct);
                }
                await Task.Delay(1, ct); // try to add a little sleep each time we check
            }
            AuditLogger.Debug($"{nameof(StreamAwayAsync)}: is finished", "GENERAL");
        }

        /// <summary>
        /// This overload only registers the controller in StreamingDevices and queues nothing.
        /// </summary>
        public void AddQueueToStream(IModbusSlave controller)
        {
            StreamingDevices.Add(controller);
        }

        /// <summary>
        /// Cancelling the token here is what stops a running StreamAwayAsync loop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources
                    Sport.Close();
                    Sport.Dispose();
                    Serial.Dispose();
                    Master.Dispose();
                    cts?.Cancel();
                    cts?.Dispose();
                    EventHelper.RemoveAllEventHandlers(this);
                }

                disposed = true;
            }
        }

        public bool RemoveSubDevice(IDeviceBase device)
        {
            return true;
        }

        #endregion


        #region Specified in this class

        private bool _isCommunicationGood = true;
        /// <summary>
        /// The SerialPort owned by Serial, exposed so that Dispose can close it directly.
        /// </summary>
        protected SerialPort Sport => Serial.sport;
        public bool IsCommunicationGood { get => _isCommunicationGood; set => SetAndNotify(ref _isCommunicationGood, value); }
        /// <summary>
        /// ComPort and BaudRate have no backing field and read and write Serial's settings
        /// directly.
        /// </summary>
        [ConfigurableProperty]
        public string ComPort
        {
            get => Serial.ComPort;
            set => Serial.ComPort = value;
        }
        [ConfigurableProperty]
        public int BaudRate
        {
            get => Serial.BaudRate;
            set => Serial.BaudRate = value;
        }
        public IModbusMaster Master { get; set; }

        private System.Collections.ObjectModel.ObservableCollection<IModbusSlave> _streamingDevices = new System.Collections.ObjectModel.ObservableCollection<IModbusSlave>();
        public System.Collections.ObjectModel.ObservableCollection<IModbusSlave> StreamingDevices { get => _streamingDevices; set => SetAndNotify(ref _streamingDevices, value); }


        bool _isStreaming = false;
        /// <summary>
        /// The setter is protected, so only this class and derived classes can clear it to end the
        /// loop.
        /// </summary>
        public bool IsStreaming { get => _isStreaming; protected set => SetAndNotify(ref _isStreaming, value); }
        #endregion
    }
}
