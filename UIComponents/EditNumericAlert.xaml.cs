/*
 * Dialog content for creating or editing a numerical alert on a device. Setting DisplayDevice
 * copies that device's alertable properties for selection. Validate_Alert enables submission once
 * the alert has a name and a compare property. A new alert is added to the device only on Submit;
 * an existing alert is edited in place, with a clone kept so Cancel can put the original back.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GeneralServices;
using CalsaLin;

namespace UIComponents
{
    /// <summary>
    /// Interaction logic for EditNumericAlert.xaml
    /// </summary>
    public partial class EditNumericAlert : UserControl, IDialogControl
    {
        public static readonly DependencyProperty AlertablePropertiesProperty =
        DependencyProperty.Register(
            nameof(AlertableProperties),
            typeof(ObservableCollection<GeneralServices.AlertedProperty>),
            typeof(EditNumericAlert));

        /// <summary>
        /// The change callback is the only PropertyMetadata argument, so the default value stays
        /// null.
        /// </summary>
        public static readonly DependencyProperty DisplayDeviceProperty =
        DependencyProperty.Register(
            nameof(DisplayDevice),
            typeof(CalsaLin.IDeviceBase),
            typeof(EditNumericAlert),
            new PropertyMetadata(SetAlertableProperties));

        public static readonly DependencyProperty AlertProperty =
        DependencyProperty.Register(
            nameof(Alert),
            typeof(NumericalAlert),
            typeof(EditNumericAlert));

        public static readonly DependencyProperty CanSubmitProperty =
        DependencyProperty.Register(
            nameof(CanSubmit),
            typeof(bool),
            typeof(EditNumericAlert),
            new PropertyMetadata(false));

        private NumericalAlert origAlert = null;
        private bool isNew = true;
        public EditNumericAlert()
        {
            Alert = new NumericalAlert();
            InitializeComponent();
        }

        /// <summary>
        /// An existing alert is edited directly and disabled while the dialog is open. A null
        /// argument behaves like the parameterless constructor.
        /// </summary>
        public EditNumericAlert(NumericalAlert alert)
        {
            if (alert != null)
            { 
                Alert = alert;
                origAlert = (NumericalAlert)alert?.Clone();
                isNew = false;
                Alert.IsEnabled = false;
            }
            else
            {
                Alert = new NumericalAlert();
            }
            InitializeComponent();
        }

        public ObservableCollection<AlertedProperty> AlertableProperties
        {
            get => (ObservableCollection<AlertedProperty>)GetValue(AlertablePropertiesProperty);
            set => SetValue(AlertablePropertiesProperty, value);
        }

        public IDeviceBase DisplayDevice
        {
            get => (IDeviceBase)GetValue(DisplayDeviceProperty);
            set => SetValue(DisplayDeviceProperty, value);
        }

        public NumericalAlert Alert
        {
            get => (NumericalAlert)GetValue(AlertProperty);
            set => SetValue(AlertProperty, value);
        }

        public bool CanSubmit
        {
            get => (bool)GetValue(CanSubmitProperty);
            set => SetValue(CanSubmitProperty, value);
        }

        private void Validate_Alert(object sender, RoutedEventArgs e)
        {
            // For example, an alert named "Low" with no CompareProperty keeps CanSubmit false.
            CanSubmit = !String.IsNullOrEmpty(Alert?.Name) && Alert?.CompareProperty != null;
        }

        private static void SetAlertableProperties(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            var raw = obj as EditNumericAlert;
            if (raw is null) return;
            var dev = e.NewValue as IDeviceBase;
            if (dev is null) return;

            raw.AlertableProperties = dev.AlertableProperties;

        }

        /// <summary>
        /// Requires DisplayDevice to be set. An existing alert was changed in place, so it only
        /// needs Reset here, not re-adding.
        /// </summary>
        public void Submit()
        {
            if (isNew)
            {
                DisplayDevice.AddAlert(Alert);
            }
            else
            {
                Alert.Reset();
            }

        }

        public void Cancel()
        {
            // A new alert was never added, so there is nothing to undo. Otherwise the edited
            // instance is swapped for the clone taken at construction.
            if (isNew || origAlert == null) return;

            DisplayDevice.RemoveAlert(Alert);
            DisplayDevice.AddAlert(origAlert);
        }
    }
}
