/*
 * Chooses the display template for a device by testing it against device types in a fixed order,
 * then looking the template up by key from the container's resources. An item that is not a
 * device, or whose type matches none of the tests, gets null.
 */
using System.Windows;
using System.Windows.Controls;


namespace UIComponents
{
    public class DeviceDataDisplaySelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement Element = container as FrameworkElement;
            CalsaLin.IDeviceBase CurDevice = item as CalsaLin.IDeviceBase;
            if (CurDevice is null) return null;

            // The first matching test wins, so a device that implements several of these types
            // gets the earliest template. FindResource throws if the key is not found up the tree
            // or in application resources.
            if (CurDevice is CalsaLin.IPressureSensor)
                return Element.FindResource("PressureSensorDisplayDataTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.ITemperatureController)
                return Element.FindResource("TemperatureControllerDisplayDataTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.IPump)
                return Element.FindResource("PumpDisplayDataTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.IDensityViscositySensor)
                return Element.FindResource("DensityViscosityDisplayDataTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.ValveBase)
                return Element.FindResource("ValveDisplayDataTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.LabJackSolenoidValve)
                return Element.FindResource("LabjackSolenoidValveTemplate") as DataTemplate;
            else if (CurDevice is CalsaLin.RotaryValve)
                return Element.FindResource("RotaryValveDisplayTemplate") as DataTemplate;
            else return null;

        }
    }
}
