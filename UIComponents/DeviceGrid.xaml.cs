/*
 * Keeps a grid of DeviceBox controls in step with a ManagedEventCollection of devices. Once
 * DeviceList is set, each collection change first grows the grid's rows and columns to fit. It
 * then adds a bound DeviceBox for an added device or removes the boxes of removed devices, and
 * finally refreshes every box's row and column bindings. The grid only ever gains rows and
 * columns, keeping a roughly 16:9 shape, and MinimumCount sets a floor on the number of cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Specialized;
using CalsaLin;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for DeviceGrid.xaml
    /// </summary>
    public partial class DeviceGrid : UserControl
    {
        public static readonly DependencyProperty DeviceListProperty =
            DependencyProperty.Register(nameof(DeviceList),
            typeof(ManagedEventCollection),
            typeof(DeviceGrid),
            new PropertyMetadata(null, DeviceListChanged));

        /// <summary>
        /// Defaults to 1 and shares DeviceListChanged as its callback, which ignores changes to
        /// this property.
        /// </summary>
        public static readonly DependencyProperty MinimumCountProperty =
            DependencyProperty.Register(nameof(MinimumCount),
            typeof(int),
            typeof(DeviceGrid),
            new PropertyMetadata(1, DeviceListChanged));            
        public DeviceGrid()
        {
            InitializeComponent();
        }

        public ManagedEventCollection DeviceList
        {
            get => (ManagedEventCollection)GetValue(DeviceListProperty);
            set => SetValue(DeviceListProperty, value); 
        }

        public int MinimumCount
        {
            get => (int)GetValue(MinimumCountProperty);
            set => SetValue(MinimumCountProperty, value);
        }

        /// <summary>
        /// Needs DeviceList set, since its Count is read. Adds one row or column at a time until
        /// the cells reach the largest of the device count, highestCount and MinimumCount. A row is
        /// added when rows/9 is below columns/16, and a column otherwise. From 1x1 with 4 needed:
        /// 1/9 is not below 1/16, so a column gives 1x2; 1/9 is below 2/16, so a row gives 2x2.
        /// </summary>
        public void RecalculateGrid(int highestCount = 0)
        {

            int cRow = DeviceDisplayGrid.RowDefinitions.Count;
            int cCol = DeviceDisplayGrid.ColumnDefinitions.Count;
            while (cRow*cCol < Math.Max(DeviceList.Count, Math.Max(highestCount,MinimumCount)))
            {
                if (cRow/9d < cCol/16d)
                    DeviceDisplayGrid.RowDefinitions.Add(new RowDefinition());
                else
                    DeviceDisplayGrid.ColumnDefinitions.Add(new ColumnDefinition());
                cRow = DeviceDisplayGrid.RowDefinitions.Count;
                cCol = DeviceDisplayGrid.ColumnDefinitions.Count;
            }
            DeviceList.RecalculateDeviceGrid();

        }



        private static void DeviceList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e, DependencyObject parent)
        {
            var raw = parent as DeviceGrid;
            if (raw is null) return;
            var dL = sender as ManagedEventCollection;
            if (dL is null) return;

            // The grid is grown before any box is added, sized by the highest saved grid position
            // as well as the device count.
            raw.RecalculateGrid(dL.GetMaxGridPosition());

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // A device without a saved grid position takes the next place in the grid, where
                // the boxes are placed by the device's GridPosition.
                if (e.NewItems[0] is IDeviceBase { GridPosition: <= 0 } newDevice)
                    newDevice.GridPosition = dL.Count;

                // The box's own position is the list count after the add; its cell comes from the
                // row and column bindings on the device, not from this value.
                var newBox = new DeviceBox()
                {
                    DeviceGridPosition = dL.Count,
                    DataContext = e.NewItems[0],
                };

                // A pathless binding takes the box's DataContext, the new device, as Device, which
                // triggers DeviceChanged to set up the box's row and column bindings.
                Binding devBinding = new()
                {
                    Mode = BindingMode.OneWay,
                    NotifyOnSourceUpdated = true,
                };

                newBox.SetBinding(DeviceBox.DeviceProperty, devBinding);

                newBox.AttachedDeviceGridPositionChanged += RefreshGrid;

                raw.DeviceDisplayGrid.Children.Add(newBox);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Boxes are collected first because Children cannot change while it is being
                // enumerated.
                List<DeviceBox> toRemove = new List<DeviceBox>();
                foreach(var ele in raw.DeviceDisplayGrid.Children)
                {
                    var box = ele as DeviceBox;
                    if (box is null) continue;
                    // Boxes without a device or device id cannot be matched and are kept.
                    if (box?.Device?.DeviceId is null) continue;
                    foreach(IDeviceBase dev in e.OldItems)
                    {
                        if (box.Device.DeviceId == dev.DeviceId && !toRemove.Contains(box))
                            toRemove.Add(box);
                    }
                }

                foreach(DeviceBox box in toRemove)
                {
                    box.AttachedDeviceGridPositionChanged -= RefreshGrid;
                    raw.DeviceDisplayGrid.Children.Remove(box);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A cleared list takes every box with it.
                foreach (var box in raw.DeviceDisplayGrid.Children.OfType<DeviceBox>().ToList())
                {
                    box.AttachedDeviceGridPositionChanged -= RefreshGrid;
                    raw.DeviceDisplayGrid.Children.Remove(box);
                }
            }

            // Runs after every action, so the remaining boxes recompute their cells from current
            // device data.
            RefreshGrid(raw, null);
        }

        /// <summary>
        /// Re-evaluates the Grid.Column and Grid.Row MultiBindings of each child; the null checks
        /// skip children that lack them. Acts only when obj is a DeviceGrid, and the loop casts
        /// each child to UserControl.
        /// </summary>
        public static void RefreshGrid(object? obj, EventArgs args)
        {
            DeviceGrid raw = obj as DeviceGrid;
            if (raw is null) return;

            foreach (UserControl? cc in raw.DeviceDisplayGrid.Children)
            {
                BindingOperations.GetMultiBindingExpression(cc, Grid.ColumnProperty)?.UpdateTarget();
                BindingOperations.GetMultiBindingExpression(cc, Grid.RowProperty)?.UpdateTarget();
            }
        }

        private static void DeviceListChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var devGrid = obj as DeviceGrid;

            // Only a new list is subscribed; a MinimumCount change would subscribe the same list
            // again and add every later device twice.
            if (devGrid is not null  && devGrid.DeviceList is not null && e.Property == DeviceListProperty)
                devGrid.DeviceList.CollectionChanged += (sender, a) => DeviceList_CollectionChanged(sender, a, devGrid);
        }
    }
}
