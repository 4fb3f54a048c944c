/*
 * Finds attached sensors by running a Python discover module and collecting the serial numbers it
 * prints on "Sensor SN: value" lines. When the process exits, the list is handed to TinCansUpdated
 * subscribers. A single lazily created instance holds that list, and the class also holds the
 * module names and working directory that TinCan uses to launch its own scripts. A separate method
 * runs a pip upgrade of the Python package through the same executor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaLin
{
    
    /// <summary>
    /// Carries the connector's own list object rather than a copy, so later additions to that same
    /// list are visible to a subscriber that keeps it.
    /// </summary>
    public class TinCanUpdateEventArgs : EventArgs
    {
        public List<string> FoundSerialNumbers { get; set; }
    }
    public class TinCanConnector
    {
        /// <summary>
        /// Directory that the python files lives in
        /// </summary>
        public const string pythonSweepPath = @"C:\EvleLio\dependencies\python";
        
        /// <summary>
        /// Module names passed to ExecuteModuleAsync together with pythonSweepPath as the working
        /// directory.
        /// </summary>
        public const string pythonDiscoverModule = "xtalx.tools.z_sensor.discover";
        public const string pythonTrackModule = "xtalx.tools.z_sensor.cli_track_mode";
        public const string pythonTrackModuleWithGraph = "xtalx.tools.z_sensor.gl_track_mode";
        public const string pythonStopCrystal = "xtalx.tools.z_sensor.stop_crystal";
        public const string pythonTemperatureMode = "xtalx.tools.z_sensor.cli_temp_mode";
        
        
        public static TinCanConnector Instance => instance.Value;
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first reads of Instance
        /// share one connector.
        /// </summary>
        private static readonly Lazy<TinCanConnector> instance = new(() => new TinCanConnector());

        /// <summary>
        /// Replaced by a new list at the start of each search, so a list handed out earlier is not
        /// cleared.
        /// </summary>
        private List<string> serialList = [];
        public event EventHandler<TinCanUpdateEventArgs> TinCansUpdated;

        private TinCanConnector()
        {
        }
        

        public void RaiseTinCanUpdateEvent()
        {
            var tinUpdateEvent = new TinCanUpdateEventArgs();
            tinUpdateEvent.FoundSerialNumbers = serialList;
            TinCansUpdated?.Invoke(this, tinUpdateEvent);
        }

        /// <summary>
        /// Being async void, it cannot be awaited and its completion cannot be observed; the caller
        /// regains control at the first await.
        /// </summary>
        public async void CheckForTinCans()
        {
            // If Python fails the check, no search runs and no update event is raised.
            if (!await PythonExecutor.VerifyPython(""))
            {
                GeneralServices.AuditLogger.Debug("Python NO GOOD!!!");
                return;
            }
            
            GeneralServices.AuditLogger.Debug("Clear existing list and check for XtalX TCSC ...");
            serialList = [];
            await Task.Run(async () =>
            {
                try
                {
                    GeneralServices.AuditLogger.Debug("Creating Python Executor...");
                    var discoverInstance = new PythonExecutor();
                    discoverInstance.OutputReceived += (sender, output) => ParseDiscover(output);
                    discoverInstance.ErrorReceived += (sender, error) => GeneralServices.ErrorLogger.Warning($"Error looking for new XtalX TCSC: {error}", null, "DENSITY_VISCOSITY", true);
                    discoverInstance.Exited += (sender, exitCode) =>
                    {
                        // The update event is raised from the process exit handler, whatever the
                        // exit code.
                        RaiseTinCanUpdateEvent();
                        GeneralServices.AuditLogger.Debug($"Finished looking for new XtalX TCSC: {exitCode}");
                    };
                    // No arguments are passed, and a default CancellationToken never cancels, so
                    // the search runs until the process exits.
                    await discoverInstance.ExecuteModuleAsync(
                        pythonDiscoverModule,
                        pythonSweepPath,
                        null,
                        new CancellationToken()
                    );
                }
                catch (Exception e)
                {
                    GeneralServices.ErrorLogger.Warning($"Error looking for XtalX TCSC", e, "DENSITY_VISCOSITY", true);
                }
            });
            GeneralServices.AuditLogger.Debug("Check Tin Can Completed");
        }

        private void ParseDiscover(string output)
        {
            var lines = output.Split('\n');
            foreach (var line in lines)
            {
                // "Sensor SN: 1234" splits into "Sensor SN" and "1234"; both parts are trimmed
                // before comparing.
                string[] splitInput = line.Trim().Split(':');
                if (splitInput.Length != 2)
                {
                    return;
                }
                string infoType = splitInput[0].Trim();
                string infoValue = splitInput[1].Trim();
                if (infoType == "Sensor SN")
                {
                    GeneralServices.AuditLogger.Info($"Found: {infoValue}");
                    // Duplicate serials are logged and kept only once.
                    if (!serialList.Contains(infoValue))
                    {
                        serialList.Add(infoValue);
                    }
                    else
                    {
                        GeneralServices.AuditLogger.Info($"Already know about {infoValue}");
                    }
                }
            }
            GeneralServices.AuditLogger.Debug("Parse Complete All Density Viscosity polling from script!");
        }
        
        
        /// <summary>
        /// Only for debugging, only to be used when no dv sensors are connected
        /// </summary>
        public async Task<bool> UpdateXtalXPackage()
        {

            // A pip command line is passed where a module name is expected, with an empty working
            // directory.
            string moduleName = "pip install -U xtalx --no-warn-script-location";
            try
            {
                PythonExecutor updateInstance = new PythonExecutor();
                updateInstance.OutputReceived += (sender, output) => ParseUpdateXtalXPackage(output);
                updateInstance.ErrorReceived += (sender, error) => GeneralServices.ErrorLogger.Warning($"Error trying to update XtalX Package: {error}", null, "DENSITY_VISCOSITY", true);
                updateInstance.Exited += (sender, exitCode) =>
                {
                    GeneralServices.AuditLogger.Debug($"Finished updating XtalX Package: {exitCode}");
                };
                await updateInstance.ExecuteModuleAsync(
                    moduleName,
                    "",
                    null,
                    new CancellationToken()
                );
            }
            catch (Exception e)
            {
                //If code exits cleanly, no exceptions will be thrown
                GeneralServices.ErrorLogger.Warning("Error updating xtalx package", e, "SYSTEM", true);
                return false;
            }
            // True only means the executor finished without throwing; pip's own result shows up
            // only in the logged output.
            return true;
        }

        /// <summary>
        /// Every output line is logged; lines reporting a successful install log a fixed message
        /// instead of their text.
        /// </summary>
        private void ParseUpdateXtalXPackage(string output)
        {
            var lines = output.Split('\n');
            foreach (var line in lines)
            {
                if (line.Contains("Successfully installed"))
                {
                    GeneralServices.AuditLogger.Debug($"Successfully updated XtalX Package");
                    continue;
                }
                GeneralServices.AuditLogger.Debug(
                    line); //Not successfully built error pywinusb is normal. pyBluez fails as well, but works anyway?
            }
        }
        
    }
}
