/*
 * Microscope collection that sends each property change, with the property name, to MicroscopeLog
 * instead of the base's name audit and background LogDevice.
 */
using GeneralServices;
using PortalWebServer.Api.Data.Entities;
using System;
using System.ComponentModel;

namespace CalsaLin
{
    public class MicroscopeManagedEventCollection : ManagedEventCollection<IMicroscope>
    {
        protected override void PropertyChange(object device, PropertyChangedEventArgs ea)
        {
            try
            {
                if (device == null) return;
                // Runs on the caller's thread, so any exception here reaches the catch below.
                LoggingControl.MicroscopeLog((IMicroscope)device, ea.PropertyName);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Microscope Property Change Error Caught!:\n", ex, "SYSTEM", true);
            }
        }
    }
}
