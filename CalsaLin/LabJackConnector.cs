using System;
using System.Collections.Generic;
using System.Linq;
using LabJack.LabJackUD;
using GeneralServices;


namespace CalsaLin
{
    /// <summary>
    /// Static registry of attached LabJack units, shared by every host and sub-device in the
    /// process.
    /// </summary>
    public class LabJackConnector
    {
        /// <summary>
        /// Once cleared by a failed enumeration, it stays false, and both RefreshLabJacks and
        /// FindLabJacks return nothing from then on.
        /// </summary>
        public static bool IsLabJackWorking { get; set; } = true;
        #region Methods
        public static List<string> ConnectedLabJackSerials
        {
            get
            {
                try
                {
                    List<string> rtnVal = new List<string>();
                    // ListAll fills a fixed 128-slot array, and unused slots keep their default of
                    // 0, so the zero check below drops them.
                    foreach (var item in FindLabJacks(out _))
                    {
                        if (item != 0)
                        {
                            rtnVal.Add(item.ToString());
                        }
                    }
                    return rtnVal;
                }
                catch (Exception)
                {
                    // Any failure here turns off the whole library for the rest of the process
                    // rather than retrying on the next call.
                    AuditLogger.Warning("Error getting connected LabJack devices. LabJack library with be disabled now");
                    IsLabJackWorking = false;
                    return new List<string>();
                }
            }
        }
        #endregion
        #region Events and Setup
        public static List<LabJackHost> ConnectedLabJacks { get; private set; } = new List<LabJackHost>();

        public static void RefreshLabJacks()
        {
            if(!IsLabJackWorking)
            {
                return;
            }
            try
            {
                // Check for new LabJack devices that are connected.
                foreach (string labjack in ConnectedLabJackSerials)
                {
                    // Only serials not already hosted get connected, so repeated refreshes never
                    // duplicate a host; hosts for unplugged units are never removed.
                    if (!ConnectedLabJacks.Any((LabJackHost lj) => lj.SerialNumber == labjack))
                    {
                        ConnectLabJack(labjack);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Critical("Error refreshing LabJack devices", ex);
            }

        }

        /// <summary>
        /// Finds all the LabJacks in a USB with their Serial Numbers
        /// </summary>
        /// <param name="errmsg"> Error string it yields if nothing is found</param>
        /// <returns> Array of serial numbers</returns>
        static public int[] FindLabJacks(out string errmsg)
        {
            if (!IsLabJackWorking)
            {
                errmsg = "LabJack library is disabled";
                return Array.Empty<int>();
            }
            int numFound = 0;
            // Always returns all 128 slots, with zeros past the count in numFound, which callers
            // must skip.
            int[] serialNumbers = new int[128];
            int[] ids = new int[128];
            double[] addresses = new double[128];
            LJUD.LJUDERROR err;
            err = LJUD.ListAll(LJUD.DEVICE.U6, LJUD.CONNECTION.USB, ref numFound, serialNumbers, ids, addresses);
            // The error is only reported through errmsg, and the array is returned whatever it
            // says.
            errmsg = err.ToString();//"LJUDERROR.NO_ERROR" denotes that everything went well.
            return serialNumbers;

        }

        private static void ConnectLabJack(string serial)
        {
            // Check if this device is already attached and exit if it is.
            if (ConnectedLabJacks.Any((LabJackHost lj) => lj.SerialNumber == serial))
            {
                return;
            }

            // Create a new LabJack host and attempt to connect
            LabJackHost newLabJack = new LabJackHost(serial);
            // The host constructor opens the device and throws on failure, so a unit is only
            // listed once it has connected.
            ConnectedLabJacks.Add(newLabJack);
        }
        #endregion
    }
}
