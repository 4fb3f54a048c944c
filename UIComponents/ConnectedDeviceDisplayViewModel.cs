/*
 * Backs the connected-device view with a command that tears a device down. It removes the device
 * from logging, releases its serial port and asks the hardware layer to remove it, disposing it
 * only if that succeeds. For a hosted device it does this for every device on the same host and
 * then disposes the host. Disconnecting a microscope also empties the selected autostage step list
 * and raises the step-regeneration notification. Errors are logged, not rethrown.
 */
using GeneralServices;
using CalsaLin;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UIComponents
{
    public class ConnectedDeviceDisplayViewModel : NotifiableBase
    {
        #region Overrides

        /// <inheritdoc />
        protected override void CreateCommands()
        {
            base.CreateCommands();
            // Base commands are created first. This command can always execute, and its parameter
            // is treated as the device to disconnect.
            DisconnectDeviceCommand = new RelayCommand(async (device) => await DisconnectDevice(device),
                device => true, nameof(DisconnectDeviceCommand));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Disconnect the given device and update the tree display as needed.
        /// </summary>
        private static async Task DisconnectDevice(object sender)
        {
            if (sender is not IDeviceBase device) return;
            try
            {
                if (device is IHostedDevice hostDevice)
                {
                    // The host's devices are copied to a list so the loop walks a snapshot while
                    // devices are removed. Each device is handled in turn, awaiting one before
                    // starting the next.
                    foreach (var d in hostDevice.Host?.GetDevices().ToList())
                        await Task.Run(async () =>
                        {
                            LoggingControl.RemoveDevice(d);
                            HardwareAbstraction.Instance.RelinquishSerialPort(d);
                            if (await HardwareAbstraction.Instance.TryRemoveDevice(d))
                                d.Dispose();
                        });
                    ((IDeviceBase)hostDevice.Host)?.Dispose();
                }
                else
                {
                    await Task.Run(async () =>
                    {
                        LoggingControl.RemoveDevice(device);
                        HardwareAbstraction.Instance.RelinquishSerialPort(device);
                        if (await HardwareAbstraction.Instance.TryRemoveDevice(device))
                            device.Dispose();
                    });
                }

                // The check uses the device that was passed in, so a hosted device that is itself
                // a microscope also resets the autostage steps.
                if (device is IMicroscope)
                {
                    ProjectExecution.Instance.SelectedAutostageSetup?.AutostageSteps.Clear();
                    await ProjectExecution.Instance.TriggerAutoStagingStepsGenerated();
                }
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Error($"Error tring to disconnect device {device.Nickname}", ex);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// A button to disconnect the given device.
        /// </summary>
        public RelayCommand DisconnectDeviceCommand { get; set; }
        #endregion
    }
}
