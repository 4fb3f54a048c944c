/*
 * Forwards each property change raised by a pressure sensor to the pressure-sensor log, together
 * with the changed property's name. It ignores null senders, and it logs any exception under
 * SYSTEM instead of letting it escape the change notification.
 */
using System;
using System.ComponentModel;
using GeneralServices;

namespace CalsaLin
{
    /// <summary> Manages Pressure Sensor Events </summary>
    public class PressureSensorManagedEventCollection : ManagedEventCollection<IPressureSensor>
    {
        /// <inheritdoc />
        protected override void PropertyChange(object pressureSensor,
            PropertyChangedEventArgs ea)
        {
            try
            {
                if (pressureSensor == null)
                {
                    return;
                }

                //  log all changes to the pressure sensors
                LoggingControl.PressureSensorLog((IPressureSensor)pressureSensor, ea.PropertyName);
            }
            catch (Exception e)
            {
                ErrorLogger.Error("PressureSensor Property Change Error Caught!:\n",
                    e, category: "SYSTEM");
            }
        }
    }
}
