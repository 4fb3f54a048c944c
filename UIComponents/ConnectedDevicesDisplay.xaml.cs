/*
 * Code-behind for a device tree view. It mirrors the tree's selection into the SelectedDevice
 * dependency property and re-raises the disconnect button click as the DeviceDisconnected event.
 */
using CalsaLin;
using System;
using System.Windows;
using System.Windows.Controls;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for ConnectedDevicesDisplay.xaml
    /// </summary>
    public partial class ConnectedDevicesDisplay : UserControl {
        private void ConnectedDeviceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            // A null selection clears SelectedDevice, while a non-null item that is not a
            // DeviceBase leaves the previous selection in place. Selecting a pump also sets the
            // syringe factory's pump type from the pump's brand name.
            if (e.NewValue == null)
                SelectedDevice = null;
            else if (e.NewValue is DeviceBase device) {
                SelectedDevice = device;
                SelectedDevice.RefreshAllProperties();
                if (device is IPump pump) {
                    SyringeFactory.Instance.SelectedPumpType = PumpConfig.GetEnumType(device.BrandName);
                } 
            }
        }

        public DeviceBase SelectedDevice {
            get { return (DeviceBase)GetValue(SelectedDeviceProperty); }
            set {
                SetValue(SelectedDeviceProperty, value);
            }
        }

        /// <summary>
        /// It is registered without metadata, so it has no change callback and defaults to null.
        /// </summary>
        public static readonly DependencyProperty SelectedDeviceProperty =
            DependencyProperty.Register(nameof(SelectedDevice), typeof(DeviceBase), typeof(ConnectedDevicesDisplay));

        private void Disconnect_Click(object sender, RoutedEventArgs e) {
            DeviceDisconnected?.Invoke(sender, e);
        }

        /// <summary>
        /// Event called when the user clicks the disconnect button.
        /// </summary>
        public event EventHandler DeviceDisconnected;


        public ConnectedDevicesDisplay() {
            InitializeComponent();
        }
    }
}
