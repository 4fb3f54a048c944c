/*
 * Controls one sensor, named by its serial number, by running external Python modules through
 * PythonExecutor: a track-mode process for density and viscosity streaming, and a temperature-mode
 * process while not streaming. Both processes send their text output to ParseTrackLine. It splits
 * each log line into words and uses the verbosity letter to decide whether the line carries data.
 * Each numeric word is then stored under the key word that came before it. StartStreaming stops
 * temperature monitoring first, and StopStreaming restarts it unless Dispose has cleared
 * startTemperatureMonitoringOnStop. Each mode has its own CancellationTokenSource, replaced on
 * every start, and each stop method cancels, polls for up to 2 s, then kills the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.Custom)]
    public class TinCan : DensityViscositySensorBase, IDensityViscositySensor, ITemperatureSensor
    {
        public bool HaveSensor;
        private PythonExecutor streamingExecutor; // To keep track of the python program running in streaming mode
        private PythonExecutor temperatureStreamingExecutor;
        /// <summary>
        /// Counts of non-NaN density and viscosity readings discarded so far in a session; compared
        /// against dropPoints and reset to zero when the track process ends normally.
        /// </summary>
        private int firstDensityPoints;
        private int firstViscosityPoints;
        /// <summary>
        /// Seconds derived from the nanosecond timestamp on each line; a number that appears before
        /// any key word on a line is also stored here as is.
        /// </summary>
        private double lastSensorTime;
        private bool isTemperatureStreaming;
        private bool disposed;
        /// <summary>
        /// The nickname includes Type, so it is rebuilt whenever the type changes.
        /// </summary>
        public override void SetType(string type)
        {
            base.SetType(type);
            InitNickname();
        }

        internal void InitNickname(){
            Nickname = $"{this.Type} SN:{this.SerialNumber}";
        }

        /// <summary>
        /// Also set as Model in the constructor; InitNickname combines it with SerialNumber.
        /// </summary>
        public override string Type { get; protected set; } = "XtalX TCSC";
        
        /// <summary>
        /// Replaced by a fresh source on every StartStreaming, so a source cancelled by an earlier
        /// stop never affects a new session.
        /// </summary>
        private CancellationTokenSource streamingCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// With a value of 2, the readings 1.10, 1.12, 1.13 result in only 1.13 being stored;
        /// density and viscosity are counted separately.
        /// </summary>
        private readonly int dropPoints = 2; // Number of points to drop at the start of streaming or on reset requests
        /// <summary>
        /// Cleared only in Dispose, so stopping the stream during disposal does not launch a new
        /// temperature process.
        /// </summary>
        private bool startTemperatureMonitoringOnStop = true;
        private CancellationTokenSource temperatureCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Strips the opening bracket from the timestamp word, so "[2500000000" parses as a long.
        /// </summary>
        private static readonly char[] trimChars = new char[] { '[', ']' };

        
        /// <summary>
        /// Nickname starts as the brand name and becomes "type SN:serial" only after SetType calls
        /// InitNickname; Name holds the serial number.
        /// </summary>
        public TinCan(string serialNumber)
        {
            BrandName = "Phase Sensors";
            Nickname = BrandName;
            SerialNumber = serialNumber;
            HaveSensor = true;
            Model = "XtalX TCSC";
            Name = serialNumber;
            VerifyDependencyDir();
        }
        
        /// <summary>
        /// Reports whether the Python working directory used by every module launch exists.
        /// </summary>
        private static bool VerifyDependencyDir()
        {
            return Directory.Exists(TinCanConnector.pythonSweepPath); 
        }

        /// <summary>
        /// Start streaming data from the TinCan
        /// </summary>
        public override void StartStreaming()
        {
            // A second start while running is logged and ignored, so at most one track process is
            // launched per session.
            if (IsStreaming)
            {
                GeneralServices.ErrorLogger.Warning($"Already streaming {Nickname}", null, "DENSITY_VISCOSITY", true);
                return;
            }
            // Attempt to kill temperature monitoring first. 
            StopTemperatureMonitoring();

            GeneralServices.AuditLogger.Debug($"Start streaming task for Phase Sensors {SerialNumber}");
            // The serial number selects which sensor the Python module talks to; the temperature
            // process receives the same arguments.
            var args = new[] { "--sensor", SerialNumber };

            // Dispose of the old CancellationTokenSource if it exists
            Interlocked.Exchange(ref streamingCancellationTokenSource, new CancellationTokenSource())?.Dispose();
            // The token is captured after the swap, so the task below is tied to this session's
            // source, which CancelStreaming cancels.
            var streamingCancellationToken = streamingCancellationTokenSource.Token;

            // Task.Run returns at once and the process runs in the background; because the token
            // is also passed here, a cancel that happens before the task starts keeps the delegate
            // from running at all.
            Task.Run(async () =>
            {
                GeneralServices.AuditLogger.Debug($"Preparing Python Executor for {Nickname}");
                streamingExecutor = new PythonExecutor();
                streamingExecutor.OutputReceived += (sender, output) => ParseTrackMode(output);
                streamingExecutor.ErrorReceived += (sender, error) => GeneralServices.ErrorLogger.Warning($"Error doing track_mode for {Nickname}: {error}", null, "DENSITY_VISCOSITY", true);
                // Clearing IsStreaming here is the signal StopStreaming polls for to treat the
                // stop as graceful.
                streamingExecutor.Exited += (sender, exitCode) =>
                {
                    IsStreaming = false;
                    GeneralServices.AuditLogger.Info($"Finished tracking for {Nickname}: {exitCode}");
                };

                try
                {
                    // Set before the await so that a StopStreaming call made while the process
                    // runs passes its IsStreaming check.
                    IsStreaming = true;
                    await streamingExecutor.ExecuteModuleAsync(
                        TinCanConnector.pythonTrackModule,
                        TinCanConnector.pythonSweepPath,
                        args,
                        streamingCancellationToken
                    );
                    // Runs only after the process finishes without throwing; the values return to
                    // NaN and the drop counters return to zero, so the next session again discards
                    // its first readings.
                    Density = Double.NaN;
                    Viscosity = Double.NaN;
                    Temperature = Double.NaN;
                    firstDensityPoints = 0;
                    firstViscosityPoints = 0;
                }
                catch (Exception ex)
                {
                    //If code exists cleanly, no exceptions will be thrown
                    //Errors from the executed process will appear in the event ParseEvent
                    if (!streamingCancellationToken.IsCancellationRequested)
                    {
                        IsStreaming = false;
                        GeneralServices.ErrorLogger.Warning($"Error starting track_mode for {Nickname}", ex, "DENSITY_VISCOSITY", true);
                    }
                }
            }, streamingCancellationToken);
            // The base start runs as soon as the task is scheduled, before it is known whether the
            // Python process launched.
            base.StartStreaming();
        }

        /// <summary>
        /// Cancels whichever source is current, which is the one swapped in by the latest
        /// StartStreaming.
        /// </summary>
        public void CancelStreaming()
        {
            // Notify the background thread it can't run anymore, kill it.
            streamingCancellationTokenSource.Cancel();
        }

        public override void StopStreaming()
        {
            if (!IsStreaming)
            {
                GeneralServices.ErrorLogger.Warning($"Not streaming {Nickname}", null, "DENSITY_VISCOSITY", true);
                return;
            }

            CancelStreaming();

            // Wait for the background task to complete (optional)
            var stopwatch = Stopwatch.StartNew();
            // Checks every 50 ms for at most 2000 ms, about 40 checks, and blocks the calling
            // thread while waiting.
            while (IsStreaming && stopwatch.ElapsedMilliseconds < 2000)
            {
                Task.Delay(50).Wait();
            }
            
            if (!IsStreaming)
            {
                GeneralServices.AuditLogger.Debug($"Stopped streaming {Name} Gracefully.");
            }
            else
            {
                // Cancel never worked, so try to kill it!
                try
                {
                    GeneralServices.AuditLogger.Debug($"Sending Kill Command to {Name}");
                    // The executor is created inside the background task, so it may still be null
                    // if the task never ran.
                    streamingExecutor?.KillScript();
                }
                catch (Exception e)
                {
                    GeneralServices.ErrorLogger.Warning($"Error trying to kill TinCan script", e, "DENSITY_VISCOSITY", true);
                    // If the kill throws, the method leaves without the base stop and without
                    // restarting temperature monitoring.
                    return;
                }
            }
            GeneralServices.AuditLogger.Debug($"Stoped streaming {Name} via kill command.");
            base.StopStreaming();
            // Returns the sensor to temperature monitoring once tracking ends, unless disposal has
            // switched this off.
            if(startTemperatureMonitoringOnStop) StartTemperatureMonitoring();
        }

        
        public void StartTemperatureMonitoring()
        {
            // Refuses to start while track streaming is running, so the two Python processes are
            // not run at the same time.
            if (IsStreaming)
            {
                return;
            }
            var args = new[] { "--sensor", SerialNumber };

            // Dispose of the old CancellationTokenSource if it exists
            Interlocked.Exchange(ref temperatureCancellationTokenSource, new CancellationTokenSource())?.Dispose();
            var temperatureCancellationToken = temperatureCancellationTokenSource.Token;

            Task.Run(async () =>
            {
                GeneralServices.AuditLogger.Debug($"Preparing Python Executor for temperature monitoring of {Nickname}");
                temperatureStreamingExecutor = new PythonExecutor();
                temperatureStreamingExecutor.OutputReceived += (sender, output) => ParseTemperatureMode(output);
                temperatureStreamingExecutor.ErrorReceived += (sender, error) => GeneralServices.ErrorLogger.Warning($"Error during temperature monitoring for {Nickname}: {error}", null, "DENSITY_VISCOSITY", true);
                temperatureStreamingExecutor.Exited += (sender, exitCode) =>
                {
                    // Clearing the flag here is what StopTemperatureMonitoring waits for.
                    IsTemperatureStreaming = false;
                    GeneralServices.AuditLogger.Info($"Finished temperature monitoring for {Nickname}: {exitCode}");
                };

                try
                {
                    // Set before the await so a stop request issued during the run sees it as
                    // active.
                    IsTemperatureStreaming = true;
                    
                    await temperatureStreamingExecutor.ExecuteModuleAsync(
                        TinCanConnector.pythonTemperatureMode,
                        TinCanConnector.pythonSweepPath,
                        args,
                        temperatureCancellationToken
                    );
                }
                catch (Exception ex)
                {
                    //If code exits cleanly, no exceptions will be thrown
                    //Errors from the executed process will appear in the event ParseEvent
                    if (!temperatureCancellationToken.IsCancellationRequested)
                    {
                        // Cancellation from StopTemperatureMonitoring is not treated as an error;
                        // only other failures clear the flag and are logged.
                        IsTemperatureStreaming = false;
                        GeneralServices.ErrorLogger.Warning($"Error starting temperature monitoring for {Nickname}", ex, "DENSITY_VISCOSITY", true);
                    }
                }
            }, temperatureCancellationToken);
        }

        private void CancelTemperatureMonitoring()
        {
            temperatureCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Same cancel, wait, then kill sequence as StopStreaming, but it never restarts another
        /// mode.
        /// </summary>
        public void StopTemperatureMonitoring()
        {
            if (!IsTemperatureStreaming)
            {
                GeneralServices.ErrorLogger.Warning($"Not temperature streaming {Nickname}", null, "DENSITY_VISCOSITY", true);
                return;
            }

            CancelTemperatureMonitoring();

            // Wait for the background task to complete (optional)
            var stopwatch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 2 s, blocking the caller.
            while (IsTemperatureStreaming && stopwatch.ElapsedMilliseconds < 2000)
            {
                Task.Delay(50).Wait();
            }
            
            if (!IsTemperatureStreaming)
            {
                GeneralServices.AuditLogger.Debug($"Stopped temperature streaming {Name} Gracefully.");
            }
            else
            {
                // Cancel never worked, so try to kill it!
                try
                {
                    GeneralServices.AuditLogger.Debug($"Sending Kill Command to temperature script for {Name}");
                    temperatureStreamingExecutor?.KillScript();
                }
                catch (Exception e)
                {
                    GeneralServices.ErrorLogger.Warning($"Error trying to kill TinCan temperature script", e, "DENSITY_VISCOSITY", true);
                    // A failed kill leaves IsTemperatureStreaming true, since only the Exited
                    // handler or a failed start clears it.
                    return;
                }
            }
            GeneralServices.AuditLogger.Debug($"Stoped temperature streaming {Name} via kill command.");
        }


        /// <summary>
        /// Temperature-mode output uses the same line format, so it goes through the track parser;
        /// a line that yields only a T value raises just the temperature notifications.
        /// </summary>
        private void ParseTemperatureMode(string output)
        {
            ParseTrackMode(output);
        }

        /// <summary>
        /// Read what comes out of the TrackModeMeasurement() script
        /// </summary>
        /// <param name="input">String silently put out by the application</param>
        private void ParseTrackMode(string input)
        {
            // One output chunk can hold several lines, and each is parsed on its own.
            string[] lines = input.Split('\n');

            foreach (string line in lines)
            {
                ParseTrackLine(line);
            }
        }

        /// <summary>
        /// The three flags gather what this line produced, so that change notifications are raised
        /// once, after every word has been read.
        /// </summary>
        private void ParseTrackLine(string line)
        {
            bool newTemperature = false;
            bool newPhysics = false;
            bool stablePoint = false;

            var words = line.Split(' ');
            //Always starts with [TIMESTAMP - VERBOSITY], and spaces separate words
            if (!words.First().StartsWith('[') || !words[1].Equals("-") || !words[2].EndsWith(']'))
            {
                GeneralServices.ErrorLogger.Warning($"Invalid TinCan response: {line}", null, "DENSITY_VISCOSITY", true);
                return;
            }

            //[1731491846693284205 - V: sigin temp f0 316281202 f1 455855145
            //
            //
            //[1731491849037661642 - V: stable C: 22.57	D: 1.4380778128628177	V: 5.882326170393086	j: 4182
            //[1731491849221129609 - V: x0 452649864 A 292880 y0 1250 m 0

            //For all information separated, words are seperated by spaces
            var fittingWord = "lastSensorTime";
            // Words 0 and 3 are handled specially; the rest alternate between key words, which set
            // fittingWord, and numbers, which are stored under the latest key, so "f0 316281202 f1
            // 455855145" sets F0 and then F1.
            for (int index = 0; index < words.Length; index++)
            {
                string word = words[index];

                //Parse special first word, that has the timestamp
                if (index == 0)
                {
                    word = word.Trim(trimChars);
                    if (long.TryParse(word, out var time))
                    {
                        // Nanoseconds to seconds, e.g. 2500000000 becomes 2.5.
                        lastSensorTime = time / 1e9;
                    }
                }
                
                //If the third word is a "Verbosity" parse this appropriately 
                else if (index == 3)
                {
                    //Remove ':' that is part of the fourth word when we process it (after the verbosity word split)
                    word = word.Trim(':');
                    //Now that the ':' is gone we can handle Verbosity
                    switch (word)
                    {
                        //https://docs.python.org/3/library/logging.html#logging-levels
                        case "I": //INFO
                            // INFO lines mentioning sleep are logged with their second-to-last
                            // word and carry no data.
                            if (words.Contains("sleep"))
                            {
                                GeneralServices.AuditLogger.Debug($"{Nickname} Sleep until {words[^2]}");
                                return;
                            }

                            // Other INFO lines leave the switch and reach the temp_hz check below.
                            break;
                        case "C": //CHIRP - Called when the height is read (at the beginning of a chirp)
                            GeneralServices.AuditLogger.Debug($"{Nickname} Chirp");
                            return;
                        case "S": //no in action print
                            GeneralServices.AuditLogger.Debug($"{Nickname} Not Yet Stable: {line}");
                            return;
                        case "H": //STABLE POINT
                            stablePoint = true;
                            GeneralServices.AuditLogger.Debug($"{Nickname} Stable Point.");
                            // This continue applies to the for loop, so the rest of a stable-point
                            // line is parsed as data.
                            continue;
                        case "W":
                            GeneralServices.ErrorLogger.Warning($"{Nickname} Warning: {line}", null, "DENSITY_VISCOSITY", true);
                            return;
                        // Any other letter ends parsing of the line, so only stable-point lines
                        // and INFO lines containing temp_hz reach the value switch.
                        default:
                            GeneralServices.ErrorLogger.Warning($"{Nickname} Other???: {line}", null, "DENSITY_VISCOSITY", true);
                            return;

                    }
                    // INFO lines with temp_hz go on to be parsed as data; any other INFO line is
                    // only logged.
                    if (words.Contains("temp_hz")) continue;
                    GeneralServices.AuditLogger.Debug($"{Nickname} Info {string.Join(" ", words.Skip(4))}");
                    return;
                }

                // "None" is skipped without changing fittingWord, so a number that follows is
                // still stored under the earlier key.
                if (word.Equals("None"))
                {
                    //Ignore this, its None but its not a problem
                }
                //Read a Value
                else if (double.TryParse(word, out double value))
                {
                    switch (fittingWord)
                    {
                        case "lastSensorTime":
                            lastSensorTime = value;
                            break;
                        case "i":
                            IterationNumber = (int)value; //index count in linescan
                            break;
                        case "f0":
                            F0 = value;
                            break;
                        case "f1":
                            F1 = value;
                            break;
                        case "adccal_max":
                            Adccal_max = value;
                            break;
                        case "sigin_max":
                            Sigin_max = value;
                            break;
                        case "m":
                            M = value; //I think new points are coming in maybe this is new id
                            break;
                        case "y0":
                            Y0 = value;
                            break;
                        case "A":
                            A1 = value;
                            break;
                        case "x0":
                        case "peak_hz":
                            // Both key spellings set the same property, so output using either
                            // naming reaches PeakFrequency.
                            PeakFrequency = value;
                            break;
                        case "w*2":
                        case "peak_fwhm":
                            FullWidthHalfMax = value;
                            break;
                        case "RR":
                            RSquared = value;
                            break;
                        case "temp_hz":
                            Temp_hz = value;
                            break;
                        case "tim_hz":
                            Tim_hz = value;
                            break;
                        case "S":
                            SignalStrength = value; //SIGNAL STRENGTH HERE
                            break;
                        case "T": //T Always comes last I am trusting xtalx on this, no other input should happen after T
                            // Writes the lowercase member instead of the Temperature property;
                            // notifications for it are raised after the loop.
                            temperature = value;
                            newTemperature = true;
                            break;
                        case "D":
                            // Only non-NaN values count toward the drop; a NaN is stored directly
                            // but does not set newPhysics, so it raises no notification.
                            if (firstDensityPoints < dropPoints && !Double.IsNaN(value))
                            {
                                firstDensityPoints++;
                                break;
                            }
                            density = value;
                            if (!Double.IsNaN(value))
                            {
                                newPhysics = true;  
                            }
                            break;
                        case "V":
                            // Uses its own counter, so a line that is dropping density can already
                            // publish viscosity, or the reverse.
                            if (firstViscosityPoints < dropPoints && !Double.IsNaN(value))
                            {
                                firstViscosityPoints++;
                                break;
                            }
                            viscosity = value;
                            if (!Double.IsNaN(value))
                            {
                                newPhysics = true;
                            }
                            break;
                        // A number under a key not listed here is logged and discarded.
                        default:
                            GeneralServices.ErrorLogger.Warning($"XtalX TCSC " +
                                                                $"{Nickname} Unknown Bit?: {fittingWord}", null, "DENSITY_VISCOSITY", true);
                            break;
                    }
                }
                else
                {
                    //If we ever figure out what the keys are we can add them here
                    //We need to remember the key when a bool is our next key
                    fittingWord = word;
                }
            }

            // A line that brings only a temperature raises only the temperature notifications; any
            // accepted density or viscosity raises all six and counts a single collected point,
            // even when both arrive on the same line.
            if (newTemperature && !newPhysics)
            {
                OnPropertyChanged(nameof(Temperature));
                OnPropertyChanged(nameof(DisplayTemperature));
            }
            else if (newPhysics)
            {
                OnPropertyChanged(nameof(Density));
                OnPropertyChanged(nameof(Viscosity));
                OnPropertyChanged(nameof(Temperature));
                OnPropertyChanged(nameof(DisplayDensity));
                OnPropertyChanged(nameof(DisplayViscosity));
                OnPropertyChanged(nameof(DisplayTemperature));
                NumberOfPointsCollected++;
            }

            // Logs the values as they stand after this line, including values kept from earlier
            // lines.
            if (stablePoint)
            {
                GeneralServices.AuditLogger.Debug($"{Nickname} Frequency Sweep Stable => " +
                                                  $"D: {Density} " +
                                                  $"V: {Viscosity} " +
                                                  $"T: {Temperature}");
            }
        }
        
        /// <summary>
        /// The inner dictionary names its tuple fields differently, but tuples convert by position:
        /// only Density and Viscosity have the last flag true, and every key also appears in
        /// GetLogMeasurement.
        /// </summary>
        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new Dictionary<string, (bool fetch, Units.Type unitsType, string displayUnits, bool showOnLogWindow)>
            {
                { nameof(Density), (true, Units.Type.Density, null, true) },
                { nameof(Viscosity), (true, Units.Type.Viscosity, null , true) },
                { nameof(Temperature), (true, Units.Type.Temperature, null, false) },
                { nameof(IterationNumber), (true, Units.Type.General, null , false ) },
                { nameof(F0), (true, Units.Type.General, null , false) },
                { nameof(F1), (true, Units.Type.General, null , false) },
                { nameof(PeakFrequency), (true, Units.Type.General, null , false) },
                { nameof(FullWidthHalfMax), (true, Units.Type.General, null , false) },
                { nameof(SignalStrength), (true, Units.Type.General, null , false) },
                { nameof(RSquared), (true, Units.Type.General, null , false) },
                { nameof(Temp_hz), (true, Units.Type.General, null , false) }
            };
        }
        
        /// <summary>
        /// Get the value of the given sensor parameter
        /// </summary>
        /// <param name="key">Name of value to get</param>
        public override double GetLogMeasurement(string key)
        {
            // Keys are compared against property names; IterationNumber is widened to double, and
            // unknown keys fall through to the base class.
            return key switch
            {
                nameof(Density) => Density,
                nameof(Viscosity) => Viscosity,
                nameof(Temperature) => Temperature,
                nameof(IterationNumber) => IterationNumber,
                nameof(F0) => F0,
                nameof(F1) => F1,
                nameof(PeakFrequency) => PeakFrequency,
                nameof(FullWidthHalfMax) => FullWidthHalfMax,
                nameof(SignalStrength) => SignalStrength,
                nameof(RSquared) => RSquared,
                nameof(Temp_hz) => Temp_hz,
                _ => base.GetLogMeasurement(key)
            };
        }

        /// <summary>
        /// Notifies through SetAndNotify; it is written from background tasks and from the Exited
        /// handlers.
        /// </summary>
        public bool IsTemperatureStreaming
        {
            get => isTemperatureStreaming;
            set => SetAndNotify(ref isTemperatureStreaming, value, nameof(IsTemperatureStreaming));
        }

        /// <summary>
        /// These plain auto-properties raise no change notification of their own; they are written
        /// only by ParseTrackLine.
        /// </summary>
        public int IterationNumber { get; set; }
        public double F0 { get; set; }
        public double F1 { get; set; }
        public double Adccal_max { get; set; }
        public double Sigin_max { get; set; }
        public double M { get; set; }
        public double Y0 { get; set; }
        public double A1 { get; set; }
        public double PeakFrequency { get; set; }
        public double FullWidthHalfMax { get; set; }
        public double RSquared { get; set; }
        public double Temp_hz { get; set; }
        public double Tim_hz { get; set; }
        public double SignalStrength { get; set; }
        
        protected override void Dispose(bool disposing)
        {
            
            // Repeated Dispose calls do nothing after the first.
            if (!disposed)
            {
                if (disposing)
                {
                    System.Console.WriteLine("Disposing DV Sensor");
                    if (IsStreaming)
                    {
                        // Cleared before stopping so StopStreaming does not start temperature
                        // monitoring on an object being disposed.
                        startTemperatureMonitoringOnStop = false;
                        StopStreaming();
                    }
                    if(IsTemperatureStreaming) StopTemperatureMonitoring();
                    // The token sources are disposed only after both stop methods have cancelled
                    // them.
                    streamingCancellationTokenSource?.Dispose();
                    temperatureCancellationTokenSource?.Dispose();
                    base.Dispose(disposing: true);
                }
                disposed = true;
            }
        }
    }
}
