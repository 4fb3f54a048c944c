/*
 * Mirrors a device's logged history into its own observable list of points. A timer first fires
 * after a random 1 to 5 seconds and then every second. Each firing queues work on the WPF
 * dispatcher that appends points added since the last pass and drops points older than 72 hours
 * from the front. A DataLogUpdated event from the log empties the list, so the next pass copies
 * everything again.
 */
using System;
using System.Text.Json.Serialization;
using System.Windows;

namespace UIComponents
{
    public class SynthDataLog : GeneralServices.NotifiableBase, IDisposable
    {
        public record SynthPoint
        {
            public double unixtime;
            public DateTime Date { get; set; }
            public double Value { get; set; }
            public double Display { get; set; }
        }
        private System.Threading.Timer pointGenerator;
        private CalsaLin.ILoggedDeviceValue attachedDevice;
        private int hoursToKeep = 72;
        /// <summary>
        /// Index of the first history point not yet copied; reset to 0 when the device's log
        /// signals an update.
        /// </summary>
        private int lastIndex = 0;
        private bool disposed = false;

        private System.Collections.ObjectModel.ObservableCollection<SynthPoint> _points = new System.Collections.ObjectModel.ObservableCollection<SynthPoint>();
        public SynthDataLog(CalsaLin.ILoggedDeviceValue device)
        {
            attachedDevice = device;

            // Schedule a job to add points every second
            pointGenerator = new System.Threading.Timer(state => {
				Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => {
                    // A pass queued before Dispose still runs on the dispatcher, so it checks the
                    // flag first.
                    if (disposed) return;

					for (int i = lastIndex; i < attachedDevice.HistoricValues.Points.Count; i++)
					{
						var p = attachedDevice.HistoricValues.Points[i];
						Points.Add(new SynthPoint()
						{
							Date = p.Date,
							Display = p.Display,
							unixtime = p.unixtime,
							Value = p.Value
						});
					}

					lastIndex = attachedDevice.HistoricValues.Points.Count;

					// Check for points to remove
					while (Points.Count > 0 && Points[0].Date < DateTime.Now - TimeSpan.FromHours(hoursToKeep))
					{
						Points.RemoveAt(0);
					}
				}));
            }, null, Random.Shared.Next(1000, 5000), 1 * 1000);

            // Register for data log updated events to reinitialize the dataset
            attachedDevice.HistoricValues.DataLogUpdated += HistoricValues_DataLogUpdated;

        }

        private void HistoricValues_DataLogUpdated(object? sender, EventArgs e)
        {
            Points.Clear();
            lastIndex = 0;
        }

        // This needs to remain acessible
        public System.Collections.ObjectModel.ObservableCollection<SynthPoint> Points
        {
            get => _points;
            set => SetAndNotify(ref _points, value);
        }

        public int DeviceId
        {
            get => attachedDevice?.DeviceId ?? -1;
        }

        public void Clear()
        {
            this.Dispose();
        }

        /// <summary>
        /// Appends a point stamped now, apart from the copy from the device, with the value used as
        /// both Value and Display.
        /// </summary>
        public void Add(double val)
        {
            Points.Add(new SynthPoint()
            {
                unixtime = CalsaLin.HALib.UnixTime(),
                Date = DateTime.Now,
                Value = val,
                Display = val
            });
        }

        /// <summary>
        /// Because the class lists IDisposable itself, IDisposable.Dispose maps to this method
        /// rather than the hidden base one. The flag makes repeat calls do nothing.
        /// </summary>
        public new void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (attachedDevice?.HistoricValues != null)
                attachedDevice.HistoricValues.DataLogUpdated -= HistoricValues_DataLogUpdated;

            pointGenerator?.Dispose();
            pointGenerator = null;
            attachedDevice = null;

            base.Dispose();
        }
                    

    }
}
