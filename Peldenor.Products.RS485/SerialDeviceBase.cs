using System;
using System.IO;
using System.IO.Ports;

namespace Peldenor.Products
{
    /// <summary>
    ///   Base of the devices that talk over a serial port: it owns the port, sets it up, opens it
    ///   and closes it.
    /// </summary>
    public abstract class SerialDeviceBase : IDisposable
    {
        /// <summary>Read and write timeout of the port, unless a command sets its own.</summary>
        public const int DefaultTimeout = 500;

        protected SerialPort Port { get; private set; }

        public bool IsInitialized { get; private set; }

        /// <summary>
        ///   Opens the named serial port with the device's settings and prepares the device.
        /// </summary>
        public void Initialize(string portName)
        {
            this.Port = new SerialPort(portName);
            this.Port.ReadTimeout = DefaultTimeout;
            this.Port.WriteTimeout = DefaultTimeout;
            this.SetupSerialPort();
            this.InitializeDevice();
            this.IsInitialized = true;
        }

        /// <summary>Sets the port's line settings before it opens.</summary>
        protected virtual void SetupSerialPort()
        {
        }

        /// <summary>Opens the port; a device adds what it needs to reach a known state.</summary>
        protected virtual void InitializeDevice()
        {
            this.Port.Open();
            this.Port.DiscardInBuffer();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && this.Port != null)
                this.Port.Dispose();

            this.IsInitialized = false;
        }

        protected static InvalidOperationException MustBeInitializedException()
        {
            return new InvalidOperationException("The device must be initialized first.");
        }

        protected static InvalidDataException UnexpectedResponseException(string sentCommand, string response)
        {
            return new InvalidDataException(string.Format("Unexpected response to \"{0}\": \"{1}\"", sentCommand, response));
        }
    }
}
