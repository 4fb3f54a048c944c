/*
 * Plots one line per loggable device in the bound Devices collection, pairing each device with a
 * SynthDataLog whose Points collection feeds a chart series. Setting Devices, or loading the
 * control, subscribes to the collection's change events and replays its current members as an Add.
 * Added devices get a log and a series, and removed devices lose both. Unloading or replacing
 * Devices detaches the handler, disposes every log and empties the chart, so the handler field,
 * dataLogs and the chart series must always be changed together.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CalsaLin;
using Syncfusion.UI.Xaml.Charts;
using Syncfusion.Windows.Shared;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for MultiTrendGraph.xaml
    /// </summary>
    public partial class MultiTrendGraph : UserControl
    {

        #region Collection Changed Handler
        /// <summary>
        /// The single handler attached to the current collection, kept so it can be detached later;
        /// null whenever nothing is subscribed.
        /// </summary>
        private NotifyCollectionChangedEventHandler? collectionChangedHandler;
        #endregion
        #region DataLogCollection
        /// <summary>
        /// One log per plotted device; the Remove branch looks entries up by DeviceId, and
        /// CleanupResources disposes them all.
        /// </summary>
        public ObservableCollection<SynthDataLog> dataLogs = new ObservableCollection<SynthDataLog>();
        #endregion

        #region Devices
        /// <summary>
        /// Each new value rebuilds the graph through DevicesChanged; with the null default no
        /// series exist until a collection is set.
        /// </summary>
        public static readonly DependencyProperty DevicesProperty =
            DependencyProperty.Register(nameof(Devices), typeof(ManagedEventCollection), typeof(MultiTrendGraph),
                new PropertyMetadata(null, DevicesChanged));

        public ManagedEventCollection Devices
        {
            get => (ManagedEventCollection)GetValue(DevicesProperty);
            set => SetValue(DevicesProperty, value);
        }
        #endregion

        #region Units
        public static readonly DependencyProperty UnitHeaderProperty =
            DependencyProperty.Register(nameof(UnitHeader), typeof(string), typeof(MultiTrendGraph),
                new PropertyMetadata("", UnitsChanged));

        public string UnitHeader
        {
            get => (string)GetValue(UnitHeaderProperty);
            set => SetValue(UnitHeaderProperty, value);
        }

        /// <summary>
        /// Copies the header text onto the Y axis; WPF calls this only when the value changes, not
        /// for the empty default.
        /// </summary>
        static void UnitsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not MultiTrendGraph graph)
                return;

            graph.Yaxis.Header = graph.UnitHeader;

        }
        #endregion

        public MultiTrendGraph()
        {         
            InitializeComponent();

            // The Loaded and Unloaded pair rebuilds and tears down the subscription each time the
            // control enters or leaves the visual tree.
            Loaded += MultiTrendGraph_Loaded;
            Unloaded += MultiTrendGraph_Unloaded;
        }

        /// <summary>
        /// Unloaded dropped the handler and every series, so coming back subscribes to Devices
        /// again and draws the devices connected now.
        /// </summary>
        private void MultiTrendGraph_Loaded(object sender, RoutedEventArgs e)
        {
            // The old value is null, so the unsubscribe branch is skipped, but CleanupResources
            // inside DevicesChanged still detaches any handler from Devices, so the collection
            // never ends up with two handlers.
            DevicesChanged(this, new DependencyPropertyChangedEventArgs(DevicesProperty, null, Devices));
        }

        private void MultiTrendGraph_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanupResources();
        }

        private void CleanupResources()
        {
            // Remove collection change handler
            if (Devices != null && collectionChangedHandler != null)
            {
                // Only the current Devices value is reached here; when Devices is replaced, the
                // property already returns the new collection, so DevicesChanged detaches from the
                // old one itself.
                Devices.CollectionChanged -= collectionChangedHandler;
                collectionChangedHandler = null;
            }

            // Dispose all data logs
            foreach (var dataLog in dataLogs)
            {
                dataLog?.Dispose();
            }
            dataLogs.Clear();

            // Clear chart series
            MultiTrendChart?.Series.Clear();
        }


        /// <summary>
        /// The old collection is unsubscribed first, then logs and series are dropped, then the new
        /// collection's members are added, so no device is plotted twice.
        /// </summary>
        static void DevicesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not MultiTrendGraph graph)
                return;

            // Cleanup old handler if exists
            if (e.OldValue is ManagedEventCollection oldCollection && graph.collectionChangedHandler != null)
            {
                oldCollection.CollectionChanged -= graph.collectionChangedHandler;
                graph.collectionChangedHandler = null;
            }

            // Cleanup current resources
            graph.CleanupResources();

            // Setup new handler
            if (e.NewValue is ManagedEventCollection newCollection)
            {
                // The lambda captures graph so that the static update method can reach this
                // instance.
                graph.collectionChangedHandler = (sender, args) => DeviceCollectionUpdated(sender, args, graph);
                newCollection.CollectionChanged += graph.collectionChangedHandler;
                // The devices already in the collection are drawn too, not only later additions.
                if (newCollection is System.Collections.IEnumerable connected)
                    DeviceCollectionUpdated(newCollection, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, connected.Cast<object>().ToList()), graph);
            }
        }

        /// <summary>
        /// Only Add and Remove are acted on; other actions, such as Reset, Replace or Move, leave
        /// logs and series unchanged.
        /// </summary>
        private static void DeviceCollectionUpdated(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e, DependencyObject parent)
        {
            if (parent is not MultiTrendGraph graph)
                return;

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // A device the graph cannot log, such as a temperature group, is left off it.
                foreach (CalsaLin.ILoggedDeviceValue newDevice in e.NewItems.OfType<CalsaLin.ILoggedDeviceValue>())
                {
                    // The series binds to this log's Points. The log is disposed when its device
                    // is removed or the graph is cleaned up.
                    var log = new SynthDataLog(newDevice);
                    graph.dataLogs.Add(log);
                    // The name is the key the Remove branch searches for: a device with number 3
                    // gives "dev_3".
                    FastLineBitmapSeries lineSeries = new FastLineBitmapSeries()
                    {
                        ShowTooltip = false,
                        ShowTrackballInfo = false,
                        StrokeThickness = 1,
                        XBindingPath = "Date",
                        YBindingPath = "Display",
                        ListenPropertyChange = false,
                        IsSeriesVisible = true,
                        Name = "dev_" + newDevice.DeviceNumber.ToString(),
                        EnableAntiAliasing = false,
                        Interior = graph.FindResource("MaterialDesign.Brush.Primary.Light") as System.Windows.Media.Brush,
                    };
                    // A one-way binding straight to log.Points, so the series reads from the log's
                    // own collection.
                    var lineSeriesBinding = new Binding()
                    {
                        Mode = BindingMode.OneWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                        Source = log.Points,
                    };
                    lineSeries.SetBinding(FastLineBitmapSeries.ItemsSourceProperty, lineSeriesBinding);
                    graph.MultiTrendChart.Series.Add(lineSeries);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // The series is matched by DeviceNumber and the log by DeviceId; a device that was
                // never loggable matches neither, and nothing happens for it.
                foreach (CalsaLin.IDeviceBase device in e.OldItems)
                {
                    // Find and remove the corresponding series
                    var series = graph.MultiTrendChart.Series.FirstOrDefault(s => s.Name == "dev_" + device.DeviceNumber.ToString());
                    if (null != series)
                    {
                        // Clear binding before removing
                        BindingOperations.ClearBinding(series, FastLineBitmapSeries.ItemsSourceProperty);
                        graph.MultiTrendChart.Series.Remove(series);
                    }

                    // Find and dispose the corresponding data log
                    var dataLog = graph.dataLogs.FirstOrDefault(l => l.DeviceId == device.DeviceId);
                    if (null != dataLog)
                    {
                        // Disposed before removal, so the log is released even though the list no
                        // longer tracks it.
                        dataLog.Dispose();
                        graph.dataLogs.Remove(dataLog);
                    }
                }
            }
        }
    }
}
