using System.Diagnostics;
using Microsoft.Win32;

namespace GeneralServices
{
    /// <summary>
    /// Singleton pacer. Callers poll the Wait methods, and a false result means a capture or
    /// display is due now.
    /// </summary>
    public class RateCapper
    {
        /// <summary>
        /// Capable of setting the max frame rate for the application to reduce strain on computer
        /// resources.
        /// </summary>
        private const int FRAME_HISTORY_COUNT = 10;
        /// <summary>
        /// The acquisition cap can be changed through SetFPS, while the display cap is fixed at 30.
        /// </summary>
        private int _fpsMax = 24;
        private readonly int _fpsDisplayMax = 30;
        private int _averageFrameTime;
        private int _averageDisplayFrameTime;
        private int statsCounter;
        private int statsDisplayCounter;

        private readonly Stopwatch frameTimer = new();
        private readonly Stopwatch displayFrameTimer = new();
        private readonly List<long> _intervalTimes = new();
        private readonly List<long> _intervalDisplayTimes = new();

        private static readonly Lazy<RateCapper> instance = new(() => new());

        private RateCapper()
        {
            // The timers start at construction, so the first frame is due as soon as the first
            // interval elapses.
            frameTimer.Start();
            displayFrameTimer.Start();

            // The history is pre-filled with zeros so slots can be written by index.
            for (int i = 0; i < FRAME_HISTORY_COUNT; i++)
            {
                _intervalTimes.Add(0);
            }

            for (int i = 0; i < FRAME_HISTORY_COUNT; i++)
            {
                _intervalDisplayTimes.Add(0);
            }
        }

        public static RateCapper Instance { get => instance.Value; }

        /// <summary>
        /// This is integer division, so 24 fps gives 41 ms, not 41.67. SetFPS(0) throws
        /// DivideByZeroException here.
        /// </summary>
        private double MaxFrameAcqTime => 1000 / _fpsMax;
        
        /// <summary>
        /// 1000 / 30 gives 33 ms, so the real display pace is slightly above 30 fps.
        /// </summary>
        private double MaxFrameDisplayTime => 1000 / _fpsDisplayMax;

        /// <summary>
        /// Average frame acquisition rate over the recent frame history
        /// </summary>
        public double AvgFrameRate => (_averageFrameTime>0) ? 1000d / _averageFrameTime: 0d;

        public double AvgDisplayFrameRate => (_averageDisplayFrameTime > 0) ? 1000d / _averageDisplayFrameTime : 0d;

        /// <summary>
        /// No range check is done here. A value above 1000 gives a 0 ms interval, so frames are
        /// never held back.
        /// </summary>
        public void SetFPS(int newFps) => _fpsMax = newFps;

        public bool WaitForFrameAcquisition()
        {
            // NOTE: precision of aquiring time is in action of alloted frame capture time == aprox 16 ms for 60fps
            var tempFrameTime = frameTimer.ElapsedMilliseconds;
            if (tempFrameTime < MaxFrameAcqTime)
            {
                return true; /* continue waiting */
            }
            
            frameTimer.Restart();

            // Every eleventh due frame only computes the average and is not stored. The average is
            // 0 until ten samples exist.
            if (statsCounter >= FRAME_HISTORY_COUNT)
            {
                // The cast truncates, so an average of 41.9 ms gives 41, and AvgFrameRate reports
                // about 24.4.
                _averageFrameTime = (int)_intervalTimes.Average();
                statsCounter = 0;
            }
            else
            {
                _intervalTimes[statsCounter] = tempFrameTime;
                statsCounter++;
            }

            return false; // trigger frame acquisition method
        }

        public bool WaitForFrameDisplay()
        {
            // NOTE: precision of aquiring time is in action of alloted frame capture time == aprox 16 ms for 60fps
            var tempFrameTime = displayFrameTimer.ElapsedMilliseconds;
            if (tempFrameTime < MaxFrameDisplayTime)
            {
                return true; /* continue waiting */
            }
            
            displayFrameTimer.Restart();

            // Same 10-sample cycle as acquisition. Every eleventh due frame refreshes the average
            // instead of recording.
            if (statsDisplayCounter >= FRAME_HISTORY_COUNT)
            {
                _averageDisplayFrameTime = (int)_intervalDisplayTimes.Average();
                statsDisplayCounter = 0;
            }
            else
            {
                _intervalDisplayTimes[statsDisplayCounter] = tempFrameTime;
                statsDisplayCounter++;
            }

            return false; // trigger frame display method


        }

        private static void AnalyzePerformance(object sender)
        {
            GetUsage();
        }

        private static dynamic GetUsage()
        {
            // Find the performance counter instance of this process
            var process = Process.GetCurrentProcess();
            var instanceName = string.Empty;
            var category = new PerformanceCounterCategory("Process");

            // Instances of the same executable share a name prefix, so the ID counter is compared
            // to find this process's instance.
            foreach (var instance in category.GetInstanceNames())
            {
                if (!instance.StartsWith(process.ProcessName)) { continue; }
                using var processIdCounter = new PerformanceCounter(
                        "Process", "ID Process", instance, true);

                if (process.Id != (int)processIdCounter.RawValue) { continue; }
                instanceName = instance;
                break;
            }

            // This is CPU and Memory Usage
            var cpuCounter = new PerformanceCounter("Process", "% Processor Time", instanceName, true);
            var ramCounter = new PerformanceCounter("Process", "Private Bytes", instanceName, true);

            // This must be called or values start at zero
            cpuCounter.NextValue();
            ramCounter.NextValue();

            dynamic counter = new System.Dynamic.ExpandoObject();
            // Processor time is summed over all cores, so it is divided by the core count to give
            // a 0–100 figure.
            counter.CPU = Math.Round((float)(cpuCounter.NextValue() / Environment.ProcessorCount), 2);
            // Private bytes are converted to MiB. For example, 104857600 bytes gives 100.
            counter.RAM = Math.Round((float)(ramCounter.NextValue() / 1024f / 1024f), 2);
            return counter;
        }
    }
}
