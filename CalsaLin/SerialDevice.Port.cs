namespace CalsaLin;

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeneralServices;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// CalsaLin class used to setup and monitor Serial communications.
/// </summary>
public partial class SerialDevice : IDisposable
{
	private bool disposed;
	private static SerialDevice? instance;
	/// <summary>
	/// Shared across all instances: ports opened through SetupSerial are listed here and excluded
	/// from the available list until relinquished or disposed.
	/// </summary>
	private static readonly List<string> usedSerial = new();

	public string NEW_LINE;
	public SerialPort sport;

	[ConfigurableProperty]
	public string ComPort
	{
		get;
		set;
	}

	[ConfigurableProperty]
	public int BaudRate
	{
		get;
		set;
	} = 9600;

	public static List<int> BaudRates
	{
		get { return baudRates; }
		set { baudRates = value; }
	}
	private static List<int> baudRates;

	private static long maxElapsedTime;
	private static long lastRefresh;

	/// <summary>
	/// Caches the most recent USB device info retrieved from the system.
	/// Used to avoid stale or out-of-memory results from repeated WMI calls.
	/// </summary>
	private static IEnumerable<USBDeviceInfo> usbDeviceInfo = [];
	/// <summary>
	/// Counts calls to GenerateUsbDescriptors; the second call is handled specially while the first
	/// refresh may still be running.
	/// </summary>
	private static int refreshCount;

	/// <summary>
	/// Synchronization lock to prevent overlapping USB enumeration calls that may cause WMI crashes or stale data.
	/// </summary>
	private static readonly object refreshLock = new();

	/// <summary>
	/// Singleton SerialDevice.
	/// </summary>
	public static SerialDevice Instance =>
		instance ??= new SerialDevice();


	/// <summary>
	/// Public singleton constructor.
	/// </summary>
	public SerialDevice()
    {
    }


	/// <summary>
	/// Static constructor, initializes the SerialDevice class, listing a few baud rates.
	/// </summary>
	static SerialDevice()
    {
        // The standard rates up to 115200 plus 1 and 2 Mbaud.
        BaudRates = new List<int> { 2400, 4800, 9600, 19200, 38400, 57600, 115200, 1000000, 2000000 };
		maxElapsedTime = 0;
		lastRefresh = 0;
		usbDeviceInfo = Array.Empty<USBDeviceInfo>();
		refreshCount = 0;
    }


	/// <summary>
	/// Returns whether the provided serial port is an available port or not. Concludes with false if null or empty string.
	/// </summary>
	/// <param name="portName">Serial port name.</param>
	/// <returns>True if available, else returns false.</returns>
	public static bool IsSerialPortAvailable(string portName) =>
		!string.IsNullOrEmpty(portName) && GetAvailableSerialPortList().Any(usb => usb.ComPort == portName);


	/// <summary>
	/// Returns a list of available serial ports as a sort of USB descriptor container.
	/// </summary>
	/// <param name="filters">Collection of filters that the listed devices must match.</param>
	/// <returns>Available serial ports with USB information.</returns>
	public static List<USBDeviceInfo> GetAvailableSerialPortList(IEnumerable<string>? filters = null)
	{
		var availableDescriptors = GenerateUsbDescriptors();

		// Filter to include only specific inclusive devices that match the filters.
		if (filters != null && filters.Any())
			availableDescriptors = availableDescriptors.Where(u => filters.Any(f => u.Product.Contains(f) || u.FriendlyName.Contains(f) || u.Manufacturer.Contains(f)));

		return availableDescriptors
			.Where(u => !usedSerial.Any(sp => sp == u.ComPort))
			.ToList();
	}


	/// <summary>
	/// Refreshes available USB devices by running on a background thread with proper synchronization.
	/// Uses locking to prevent overlapping WMI calls and returns the cached data on errors.
	/// </summary>
	private static IEnumerable<USBDeviceInfo> GenerateUsbDescriptors()
	{
		// Increment refresh count to track refresh requests
		refreshCount++;

		// Wait briefly if lastRefresh has not been initialized yet (first call)
		if (refreshCount > 1 && lastRefresh == 0)
		{
			AuditLogger.Debug("Waiting for first USB Info refresh...", "GENERAL");
			SpinWait.SpinUntil(() => lastRefresh > 0, 5000);
		}

		// The second call always gets the cache, which is empty if the first refresh has not
		// finished.
		if (refreshCount == 2)
		{
			AuditLogger.Debug("Return Saved USB Info because we're still loading Main Window...", "GENERAL");
			return usbDeviceInfo;
		}

		var timeOut = lastRefresh + 5000;
		// Despite the name, true means the cache is still fresh: it is non-empty and less than
		// 5000 ms old, e.g. refreshed at 1000 so reused until 6000.
		var hasStaleData = usbDeviceInfo.Any() && timeOut > HALib.UnixTimeMilliseconds();

		if (hasStaleData)
		{
			AuditLogger.Debug("Return Saved USB Info...", "GENERAL");
			return usbDeviceInfo;
		}

		var cancellationTokenSource = new CancellationTokenSource();
		var cancellationToken = cancellationTokenSource.Token;
		var msTimeout = 10000;
		// The token only stops the task from starting after 10 s; a task already running is not
		// interrupted, and GetResult blocks until it ends.
		cancellationTokenSource.CancelAfter(msTimeout);

		try
		{
			var task = Task.Run(() =>
			{
				// Serializes WMI enumeration so concurrent refreshes cannot overlap and the cache
				// and timestamp are written together.
				lock (refreshLock)
				{
					AuditLogger.Debug("Getting USB Info List...", "GENERAL");
					var stopwatch = new System.Diagnostics.Stopwatch();
					stopwatch.Start();

					var deviceDescriptors = UsbUtilitiesWrapper.GetDevDescriptorList();
					var usbDevices = GetUsbDescriptors();

					AuditLogger.Debug($"Done Getting USB Info; Elapsed: {stopwatch.ElapsedMilliseconds} ms", "GENERAL");
					maxElapsedTime = Math.Max(maxElapsedTime, stopwatch.ElapsedMilliseconds);

					// Fills manufacturer, product and serial number in place before the list is
					// published to the cache.
					CombineUsbInfos(deviceDescriptors, usbDevices);
					usbDeviceInfo = usbDevices;
					lastRefresh = HALib.UnixTimeMilliseconds();

					return usbDevices;
				}
			}, cancellationToken);

			return task.GetAwaiter().GetResult();
		}
		catch (OperationCanceledException)
		{
			ErrorLogger.Critical("USB refresh operation timed out.");
			// On timeout or any error the previous cache is returned, which may be empty.
			return usbDeviceInfo;
		}
		catch (Exception ex)
		{
			AuditLogger.Warning("Unexpected error during USB refresh: " + ex.Message, "GENERAL");
			return usbDeviceInfo;
		}
		finally
		{
			cancellationTokenSource.Dispose();
		}
	}


	public static void CombineUsbInfos(IList<USBDeviceDescriptor> deviceDescriptors, IEnumerable<USBDeviceInfo> usbDevices)
	{
		if (deviceDescriptors == null || !deviceDescriptors.Any())
		{
			AuditLogger.Notice("No descriptors found for USB devices");
			return;
		}

		var descriptors = new List<USBDeviceDescriptor>();
		for (var i = 0; i < deviceDescriptors.Count; i++)
		{
			// Keeps the ID from "VID" onward, or the whole string when "VID" is absent, so it can
			// be compared with the sanitized WMI ID.
			var usbDeviceId = Math.Max(deviceDescriptors[i].UsbDeviceId.IndexOf("VID"), 0);
			descriptors.Add(new USBDeviceDescriptor
			{
				UsbDeviceId = deviceDescriptors[i].UsbDeviceId[(usbDeviceId)..]
				, Manufacturer = deviceDescriptors[i].Manufacturer
				, Product = deviceDescriptors[i].Product
				, SerialNumber = deviceDescriptors[i].SerialNumber
				, PortNumber = deviceDescriptors[i].PortNumber
			});
		}

		foreach (var device in usbDevices)
		{
			var usbDeviceStart = Math.Max(device.SanitizedDeviceId.IndexOf("VID"), 0);
			var trimmed = device.SanitizedDeviceId[(usbDeviceStart)..];

			// The descriptor ID is sanitized the same way as the device ID so both use the same
			// character set before the substring test; the first match wins.
			var match = descriptors.FirstOrDefault(d => trimmed.Contains(SanitizeString().Replace(d.UsbDeviceId, "")));

			// The descriptor is a struct, so no match yields a default value with a null
			// UsbDeviceId.
			if (string.IsNullOrEmpty(match.UsbDeviceId))
			{
				// Existing values are kept, and only nulls become empty strings, so filtering in
				// GetAvailableSerialPortList does not hit null.
				device.Manufacturer ??= "";
				device.Product ??= "";
				device.SerialNumber ??= "";
				AuditLogger.Notice("No matching descriptor found for USB device " + device.SanitizedDeviceId);
				continue;
			}

			device.Manufacturer = match.Manufacturer ?? "";
			device.Product = match.Product ?? "";
			device.SerialNumber = match.SerialNumber ?? "";
		}
	}


    /// <summary>
    /// For simple setups, sets up all the important stuff for serial operation on a given port, and specifics for this device/port.
    /// </summary>
    /// <param name="port">Specified port for this instance.</param>
    /// <param name="baudrate">Specified baud rate for this instance (Default 9600).</param>
    /// <param name="setnewline">To set SerialPort.NewLine to a custom value.</param>
    /// <param name="parity">To change Parity from the default Parity.None.</param>
    /// <param name="dataBits">To set the number of data bits written by default.</param>
    /// <param name="stopBits">The number of stop bits (Default StopBits.One).</param>
    /// <exception cref="ArgumentException"></exception>
    public void SetupSerial(string port = null, int baudrate = 9600, string setnewline = null, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
    {
        if (port != null)
        {
            ComPort = port;
            BaudRate = baudrate;
            NEW_LINE = setnewline;
            sport = new SerialPort(ComPort, BaudRate, parity, dataBits, stopBits);
            if (NEW_LINE != null)
                sport.NewLine = NEW_LINE;
            // The port is only marked as used once it opens; a failed open leaves sport assigned
            // but unregistered.
            if (VerifyOpen())
			{
				usedSerial.Add(ComPort);
            }
            else
            {
                AuditLogger.Warning("Unable to open serial port " + ComPort);
            }
        }
        else
            throw new ArgumentException("COM Port cannot be null", "port");
    }


    /// <summary>
    /// Closes a Serial Port.
    /// </summary>
    public void CloseSerial()
    {
		// with timeouts we have to close anyway...
		sport.Close();
    }


	/// <summary>
	/// Helper for disposing of the serial device manually.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}


	public static void RelinquishSerialPort(string comPort) => usedSerial.Remove(comPort);


	/// <summary>
	/// Dispose.
	/// </summary>
	/// <param name="disposing">Can Override Disposal.</param>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				// Dispose managed resources.
				sport?.Dispose();
				// Releases this instance's port claim so the port shows up as available again.
				if (usedSerial.Contains(ComPort))
					usedSerial.Remove(ComPort);
			}

			// There are no unmanaged resources to release, but
			// if we add them, they need to be released here.
		}
		disposed = true;
	}


	/// <summary>
	/// Destructor.
	/// </summary>
	~SerialDevice()
	{
		Dispose(disposing: false);
	}


	/// <summary>
	/// Device to check and handle any errors in trying to connect to the Device.
	/// </summary>
	/// <returns>True or False</returns>
	/// <exception cref="Exception"></exception>
	public bool VerifyOpen()
	{
		if (sport == null)
			throw new Exception("Serial port not set up!");

		if (!sport.IsOpen)
		{
			try
			{
				sport.Open();
				return true;
			}
			catch (Exception ex)
			{
				sport.Close();
				ErrorLogger.Error("Error connecting to serial device on " + ComPort, ex);

				// On the UI thread the 50 ms pause is skipped, because the Task.Delay result is
				// not awaited; other threads sleep 50 ms before returning false.
				if (Dispatcher.CurrentDispatcher == System.Windows.Application.Current?.Dispatcher)
					Task.Delay(50);
				else
					Thread.Sleep(50);

				return false;
			}
		}

		// already open...
		return true;
	}
}
