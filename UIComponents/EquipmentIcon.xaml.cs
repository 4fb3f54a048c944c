/*
 * Shows an equipment icon over a bindable device list. A click lists the connected devices in an
 * info dialog. When a collection that raises change notifications is assigned to DeviceList, the
 * control subscribes to it and refreshes three bindings on every add or remove. It does this
 * because the list reference stays the same, so those bindings would not re-evaluate on their own.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for EquipmentIcon.xaml
    /// </summary>
    public partial class EquipmentIcon : UserControl
    {
        /// <summary>
        /// The default is the four-letter text "Null", not a null reference.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty
            = DependencyProperty.Register(nameof(IconKind), typeof(string), typeof(EquipmentIcon), new PropertyMetadata("Null"));

        public static readonly DependencyProperty DeviceListProperty
            = DependencyProperty.Register(nameof(DeviceList), typeof(IEnumerable), typeof(EquipmentIcon), new PropertyMetadata(null, DeviceListChanged));

        public EquipmentIcon()
        {
            InitializeComponent();
        }

        public string IconKind
        {
            get => (string)GetValue(IconKindProperty);
            set => SetValue(IconKindProperty, value);
        }

        public IEnumerable DeviceList
        {
            get => (IEnumerable)GetValue(DeviceListProperty);
            set => SetValue(DeviceListProperty, value);
        }

        private void MainIconControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var info = "";
            var kindToShow = "";
            if (DeviceList == null)
                return;

            foreach (var obj in DeviceList)
            {
                // Items that are not IDeviceBase are skipped, so a mixed list still produces a
                // dialog for its devices.
                var device = obj as CalsaLin.IDeviceBase;
                if (device == null)
                    continue;
                // Overwritten for each device, so the dialog heading uses the DeviceType of the
                // last device found.
                kindToShow = device.DeviceType;
                info += $"  - {device.Type} : {device.Nickname}\n";
            }

            // Also returns when the list has items but none are IDeviceBase, so no empty dialog
            // opens.
            if (string.IsNullOrEmpty(info))
                return;

            // Removes the trailing newline from the last entry; with two devices the message
            // becomes "Connected X(s)", then "  - A : a" and "  - B : b" on separate lines.
            info = info.Trim('\n');
            var message = "Connected " + kindToShow + "(s)\n" + info;
            StandardDialog.GenerateInfoDialog(message, width: 750);
        }

        static void DeviceListChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Only collections that raise CollectionChanged get a live refresh; a plain
            // IEnumerable is read only when it is assigned.
            if (e.NewValue is not INotifyCollectionChanged changedNotify)
                return;

            if (obj is not EquipmentIcon eqIcon)
                return;

            changedNotify.CollectionChanged += (object o, NotifyCollectionChangedEventArgs ev) =>
            {
                // The count icon kind, the grid visibility and the tooltip come from bindings on
                // DeviceList; UpdateTarget makes each one read the same collection again after its
                // contents change.
                var countIconDataExpr = eqIcon.CountIcon.GetBindingExpression(MaterialDesignThemes.Wpf.PackIcon.KindProperty);
                var mainGridVisibilityExpr = eqIcon.MainIconGrid.GetBindingExpression(Grid.VisibilityProperty);
                var mainGridToolTipExpr = eqIcon.MainIconGrid.GetBindingExpression(Grid.ToolTipProperty);
                countIconDataExpr.UpdateTarget();
                mainGridVisibilityExpr.UpdateTarget();
                mainGridToolTipExpr.UpdateTarget();
            };
        }
    }
}
