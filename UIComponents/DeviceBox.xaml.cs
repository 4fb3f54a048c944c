/*
 * Places a device's box in its parent grid. Once a device is assigned, the box's Grid.Column and
 * Grid.Row are bound through GridPositionToRowColumnMultiConverter to two inputs: the nearest
 * ancestor Grid's column count and the device itself. The box's cell therefore follows from the
 * device and the width of the grid. A separate integer position property only raises
 * AttachedDeviceGridPositionChanged when it changes, and leaves any response to subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CalsaLin;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for DeviceBox.xaml
    /// </summary>
    public partial class DeviceBox : UserControl
    {
        public static readonly DependencyProperty DeviceProperty =
            DependencyProperty.Register(nameof(Device),
            typeof(DeviceBase),
            typeof(DeviceBox),
            new PropertyMetadata(null, DeviceChanged));

        /// <summary>
        /// Defaults to -1. A change raises AttachedDeviceGridPositionChanged but does not touch the
        /// row or column bindings.
        /// </summary>
        public static readonly DependencyProperty DeviceGridPositionProperty =
            DependencyProperty.Register(nameof(DeviceGridPosition),
            typeof(int),
            typeof(DeviceBox),
            new PropertyMetadata(-1, DeviceGridPositionChanged));
        public DeviceBox()
        {
            InitializeComponent();
        }

        public event EventHandler AttachedDeviceGridPositionChanged;

        public DeviceBase Device
        {
            get => (DeviceBase)GetValue(DeviceProperty);
            set => SetValue(DeviceProperty, value);
        }

        public int DeviceGridPosition
        {
            get => (int)GetValue(DeviceGridPositionProperty);
            set => SetValue(DeviceGridPositionProperty, value);
        }

        private static void DeviceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var raw = obj as DeviceBox;
            if (raw is null) return;
            // A null new device returns here, so the bindings made for the previous device stay in
            // place.
            var dbase = e.NewValue as DeviceBase;
            if (dbase is null) return;

            MultiBinding columnBinding = new MultiBinding();
            MultiBinding rowBinding = new MultiBinding();

            GridPositionToRowColumnMultiConverter colConverter = new GridPositionToRowColumnMultiConverter() { IsColumn = true };
            GridPositionToRowColumnMultiConverter rowConverter = new GridPositionToRowColumnMultiConverter() { IsColumn = false };

            // The column count is read from the first Grid found above the box in the visual tree.
            Binding countBinding = new Binding("ColumnDefinitions.Count");
            // With no path, this binds to the device object itself, so changes to the device's own
            // properties do not re-run the converters; DeviceGrid.RefreshGrid forces that with
            // UpdateTarget.
            Binding deviceBinding = new Binding()
            { Source = dbase };

            countBinding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Grid), 1);

            columnBinding.Bindings.Add(countBinding);
            columnBinding.Bindings.Add(deviceBinding);
            columnBinding.NotifyOnSourceUpdated = true;
            columnBinding.Mode = BindingMode.OneWay;
            columnBinding.Converter = colConverter;

            // The same two child bindings serve both MultiBindings; only the converter's IsColumn
            // flag tells column from row.
            rowBinding.Bindings.Add(countBinding);
            rowBinding.Bindings.Add(deviceBinding);
            rowBinding.NotifyOnSourceUpdated = true;
            rowBinding.Mode = BindingMode.OneWay;
            rowBinding.Converter = rowConverter;

            raw.SetBinding(Grid.ColumnProperty, columnBinding);
            raw.SetBinding(Grid.RowProperty, rowBinding);
        }

        private static void DeviceGridPositionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var raw = obj as DeviceBox;
            if (raw is null) return;

            raw.AttachedDeviceGridPositionChanged?.Invoke(raw, new EventArgs());
        }
    }
}
